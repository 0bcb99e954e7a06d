using TORTELIO.Storage.Server.Contracts.Emails;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailFetchService
    {
        /// <summary>
        /// Fetches a whole mailbox; FetchMailFolder fetches a single folder.
        /// </summary>
        void FetchMailBox(long emailBoxId);

        void FetchMailFolder(long emailFolderId);

        void RefreshMessagesInFolder(GetEmailMessageRequest request);
    }
}
