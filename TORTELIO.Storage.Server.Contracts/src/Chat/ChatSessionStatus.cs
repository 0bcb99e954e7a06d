/*
 * Presence states for a chat user. Undefined is -1, so an unset zero value reads as Offline, not
 * Undefined.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatSessionStatus
    {
        [EnumMember]
        Undefined = -1,

        [EnumMember]
        Offline = 0,

        [EnumMember]
        Online = 1,

        [EnumMember]
        DoNotDisturb = 2
    }
}
