namespace TORTELIO.Storage.Server.Contracts.Messages
{
    /// <summary>
    /// Bus message: Сообщение обновления статистики пользователей
    /// </summary>
    public sealed class CalcUserMetricsDocumentMessage : IndexingDocumentMessage
    {
    }
}
