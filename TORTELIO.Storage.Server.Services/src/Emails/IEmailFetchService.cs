using TORTELIO.Storage.Server.Contracts.Emails;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailFetchService
    {
        /// <summary>
        /// Fetches a whole mailbox; RefreshMessagesInFolder fetches a single folder.
        /// </summary>
        void FetchMailBox(long emailBoxId);

        void RefreshMessagesInFolder(GetEmailMessageRequest request);
    }
}
