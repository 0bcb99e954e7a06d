/*
 * Wraps a GetEmailMessageRequest describing which folder items to refresh.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public sealed class RefreshEmailFolderItemsMessage
    {
        public GetEmailMessageRequest Request { get; set; }
    }
}
