/*
 * UnreadMessagesCountChanged notification for one interlocutor, giving the last read message id
 * and the unread count. Its InterlocutorId and LastReadMessageId match the pair in
 * MarkMessagesAsReadCommandRequest.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class UnreadMessageCountChangedNotification : Notification
    {
        public override NotificationType NotificationType => NotificationType.UnreadMessagesCountChanged;

        [DataMember]
        public long InterlocutorId { get; set; }

        [DataMember]
        public long LastReadMessageId { get; set; }

        [DataMember]
        public int UnreadMessagesCount { get; set; }
    }
}
