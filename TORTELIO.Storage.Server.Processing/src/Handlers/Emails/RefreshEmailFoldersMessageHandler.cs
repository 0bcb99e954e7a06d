/*
 * Routes a refresh request: a positive EmailId fetches that one mailbox and returns, while 0 or a
 * negative id refreshes the folder list of message.User instead.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Processing.Handlers.Emails
{
    public sealed class RefreshEmailFoldersMessageHandler : IMessageHandler<RefreshEmailFoldersMessage>
    {
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEmailFetchService _emailFetchService;

        public RefreshEmailFoldersMessageHandler(IEmailFolderService emailService, IEmailFetchService emailFetchService)
        {
            _emailFolderService = emailService;
            _emailFetchService = emailFetchService;
        }

        public void Handle(RefreshEmailFoldersMessage message)
        {
            if (message.EmailId > 0)
            {
                _emailFetchService.FetchMailBox(message.EmailId);
                return;
            }

            // message.User is used only on this path; the single-mailbox fetch does not receive
            // it.
            _emailFolderService.RefreshFolders(message.User);
        }
    }
}
