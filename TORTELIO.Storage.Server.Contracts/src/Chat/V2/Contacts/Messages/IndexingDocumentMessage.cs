/*
 * Names a single document, by id, to be indexed.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class IndexingDocumentMessage
    {
        public long DocumentId { get; set; }
    }
}
