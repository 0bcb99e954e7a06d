/*
 * Refreshes the messages of one email folder, and uses the user's first Inbox folder when the
 * request names none.
 */
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Processing.Handlers.Emails
{
    public sealed class RefreshEmailFolderItemsMessageHandler : IMessageHandler<RefreshEmailFolderItemsMessage>
    {
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEmailFetchService _emailService;

        public RefreshEmailFolderItemsMessageHandler(IEmailFolderService emailFolderService, IEmailFetchService emailFetchServiceService)
        {
            _emailFolderService = emailFolderService;
            _emailService = emailFetchServiceService;
        }

        public void Handle(RefreshEmailFolderItemsMessage message)
        {
            var item = message.Request;
            // Both null and 0 mean no folder. The request is changed in place, and if the user has
            // no Inbox, FolderId stays null when it is passed to RefreshMessagesInFolder.
            if (item.FolderId == null || item.FolderId == 0)
            {
                var inbox = _emailFolderService.GetEmailFolders(EmailFolderType.Inbox, item.User);
                item.FolderId = inbox.FirstOrDefault()?.Id;
            }


            _emailService.RefreshMessagesInFolder(item);
        }
    }
}
