/*
 * Wraps a share request together with a name.
 */
namespace TORTELIO.Storage.Server.Contracts.Messages
{
    public sealed class ShareEntityMessage
    {
        public ShareEntityRequest Request { get; set; }

        public string Name { get; set; }
    }
}
