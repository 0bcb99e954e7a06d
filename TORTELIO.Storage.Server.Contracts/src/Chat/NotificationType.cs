/*
 * Data-contract tags for server notifications, numbered implicitly from Undefined at 0 to
 * CommandSuccess at 11. Each notification class returns its own fixed tag, and inserting a member
 * in the middle would renumber all the later ones.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum NotificationType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        TokenInvalid,

        [EnumMember]
        CommandError,

        [EnumMember]
        MessageSentResult,

        [EnumMember]
        RoomCreatedResult,

        [EnumMember]
        IncomeMessage,

        [EnumMember]
        StatusChanged,

        [EnumMember]
        MemberChanged,

        [EnumMember]
        MessageChanged,

        [EnumMember]
        MembershipChanged,

        [EnumMember]
        UnreadMessagesCountChanged,

        [EnumMember]
        CommandSuccess,
    }
}
