/*
 * Wraps a ShareEntityRequest used for sharing files.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class ShareFileMessage
    {
        public ShareEntityRequest Request { get; set; }
    }
}
