/*
 * Wraps a ShareEntityRequest used for sharing folders.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class ShareFolderMessage
    {
        public ShareEntityRequest Request { get; set; }
    }
}
