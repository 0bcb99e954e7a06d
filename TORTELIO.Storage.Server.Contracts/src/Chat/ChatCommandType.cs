/*
 * Command tags for chat requests, serialized as a data contract.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatCommandType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        HeartBeat,

        /// <summary>
        /// Value 2 is unassigned. The members after SendMessage count on from 3, so CreateGroup is
        /// 4 and MarkMessagesAsRead is 9, and inserting a member here renumbers all the later ones.
        /// </summary>
        [EnumMember]
        SendMessage = 3,

        [EnumMember]
        CreateGroup,

        [EnumMember]
        RemoveGroup,

        [EnumMember]
        UpdateGroup,

        [EnumMember]
        ChangeMembership,

        [EnumMember]
        ChangeUserStatus,

        [EnumMember]
        MarkMessagesAsRead,
    }
}
