namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// Queue message that a push is built from for one recipient of a chat message.
    /// </summary>
    public class PushNotificationMessage
    {
        public string SenderJid { get; set; }

        public string RecipientJid { get; set; }

        /// <summary>
        /// Message type as text.
        /// </summary>
        public string Mtype { get; set; }

        public string Message { get; set; }

        public string RoomJid { get; set; }

        /// <summary>
        /// Mtype and RoomJid let the push be routed to the right chat.
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Если сообщение зашифровано, здесь по сути будут ID ключей E2E, выбранных на клиенте для перешифровки.
        /// Остальные беремся из E2EKeysBagEntity
        /// И добавляем еще третий, ServerKeyId из KeysSet.
        /// </summary>
        public string Encrypted { get; set; }

        /// <summary>
        /// Идентификатор чата
        /// </summary>
        public string ChatId { get; set; }

        /// <summary>
        /// Заголовок для уведомления
        /// </summary>
        public string NotificationHeader { get; set; }
    }
}
