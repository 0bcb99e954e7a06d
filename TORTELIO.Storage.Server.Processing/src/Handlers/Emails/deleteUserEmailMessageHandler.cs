/*
 * Deletes a user's email account along with its stored attachment files and its folders. The steps
 * run in a fixed order: attachment file ids are collected and deleted first, the account's folders
 * are read next, then the account is removed, and finally each folder is deleted one by one.
 */
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Files;

namespace TORTELIO.Storage.Server.Processing.Handlers.Emails
{
    public sealed class DeleteUserEmailMessageHandler : IMessageHandler<DeleteUserEmailMessage>
    {
        private readonly IEmailFolderRepository _emailFolderRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IEmailMessageRepository _emailMessageRepository;
        private readonly IFileService _fileService;

        public DeleteUserEmailMessageHandler(IEmailFolderRepository emailFolderRepository, IUserEmailRepository userEmailRepository,
            IEmailMessageRepository emailMessageRepository, IFileService fileService)
        {
            _emailFolderRepository = emailFolderRepository;
            _userEmailRepository = userEmailRepository;
            _emailMessageRepository = emailMessageRepository;
            _fileService = fileService;
        }

        public void Handle(DeleteUserEmailMessage message)
        {
            // Attachments are looked up by user id and the account (the message id), as the
            // account and folders are.
            var fileIds = _emailMessageRepository.GetAttachments(message.User.Id, message.Id).Where(attachment => attachment.FileId != null).Select(x => x.FileId.Value).ToList();
            _fileService.Delete(fileIds, true);
            // The folder list is read before the account row is deleted, and the loop below uses
            // that list afterwards.
            var folders= _emailFolderRepository.GetByEmailId(message.Id);
            _userEmailRepository.Delete(message.Id);
            foreach( var folder in folders)
            {
                _emailFolderRepository.Delete(folder.Id);
            }

        }
    }
}
