/*
 * Wraps a GetEmailMessageRequest as the body of a folder item refresh message.
 */
namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class RefreshEmailFolderItemsMessage
    {
        public GetEmailMessageRequest Request { get; set; }
    }
}
