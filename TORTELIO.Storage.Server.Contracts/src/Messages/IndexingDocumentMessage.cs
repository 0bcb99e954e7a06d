namespace TORTELIO.Storage.Server.Contracts.Messages
{
    /// <summary>
    /// Сдандартное сообщение, для индексации документа.
    /// </summary>
    public class IndexingDocumentMessage
    {
        /// <summary>
        /// Пользователь, привязанный к ключу идентификации транзакции (переписать бы)
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Идентификатор документа/каталога в подсистеме beetroot
        /// </summary>
        public long DocumentId { get; set; }
    }
}
