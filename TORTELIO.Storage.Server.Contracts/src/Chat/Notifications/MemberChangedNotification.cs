/*
 * Reports an ActionType applied to one ChatMember, tagged MemberChanged. It also carries a last
 * read message id and an unread message count, the same pair that
 * UnreadMessageCountChangedNotification carries.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MemberChangedNotification : Notification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MemberChanged;

        [DataMember]
        public ActionType Action { get; set; }

        [DataMember]
        public ChatMember Member { get; set; }

        [DataMember]
        public long LastReadMessageId { get; set; }

        [DataMember]
        public int UnreadMessagesCount { get; set; }
    }
}
