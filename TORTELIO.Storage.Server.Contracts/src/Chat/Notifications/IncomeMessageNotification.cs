using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    /// <summary>
    /// Pushed to a recipient when a new message arrives in one of the recipient's chats.
    /// </summary>
    [DataContract]
    public class IncomeMessageNotification : Notification
    {
        [DataMember] public override NotificationType NotificationType => NotificationType.IncomeMessage;

        //получатель сообщения
        [DataMember]
        public long RecepientId { get; set; }

        /// <summary>
        /// The new message itself.
        /// </summary>
        [DataMember]
        public TextMessage Message { get; set; }

        /// <summary>
        /// id последнего прочитанного сообщения пользователя из чата, в котором отправлено новое сообщение
        /// если 0 значит пользователю сообщен чата прислано приглашение для вступления в группу
        /// </summary>
        [DataMember]
        public long LastReadMessageId { get; set; }

        /// <summary>
        /// Unread count in that chat, including the new message.
        /// </summary>
        [DataMember]
        public int UnreadMessagesCount { get; set; }
    }
}
