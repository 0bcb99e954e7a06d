/*
 * Data-contract kind of a chat member: Undefined is 0, User is 1 and Group is 2.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatMemberType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        User,

        [EnumMember]
        Group
    }
}
