/*
 * Wraps a ShareEntityRequest and has no other fields.
 */
namespace TORTELIO.Storage.Server.Contracts.Messages
{
    public sealed class ShareFileMessage
    {
        public ShareEntityRequest Request { get; set; }
    }
}
