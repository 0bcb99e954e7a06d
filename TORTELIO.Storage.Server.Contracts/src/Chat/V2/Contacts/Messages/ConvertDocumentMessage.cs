/*
 * Asks for one document to be converted to a type named by a string, tracked by a task.
 */
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class ConvertDocumentMessage
    {
        public string Type { get; set; }


        public long DocumentId { get; set; }


        public UserTask Task { get; set; }
    }
}
