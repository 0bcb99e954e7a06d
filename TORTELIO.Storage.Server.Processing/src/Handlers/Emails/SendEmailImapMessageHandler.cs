/*
 * Sends an email over IMAP while the recipients are recorded through the address book service, and
 * keeps the linked user task up to date. Saving the links runs on a separate task started before
 * the send, so both run at once. The handler waits for it only after the send succeeded and the
 * task was marked Completed. If the send or any earlier step throws, the task becomes Error and
 * the message is saved back as unsent and unread, in the Draft folder when the user has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Processing.Handlers.Emails
{
    public sealed class SendEmailImapMessageHandler : IMessageHandler<SendEmailImapMessage>
    {
        private readonly IEmailService _emailService;
        private readonly ILocalLogger _localLogger;
        private readonly IAddressBookService _addressBookService;
        private readonly ITaskRepository _taskRepository;
        private readonly IEmailMessageRepository _messageRepository;
        private readonly IEmailFolderService _emailFolderService;

        public SendEmailImapMessageHandler(IEmailService emailService, ILocalLogger localLogger, IAddressBookService addressBookService, ITaskRepository taskRepository, IEmailMessageRepository messageRepository, IEmailFolderService emailFolderService)
        {
            _emailService = emailService;
            _localLogger = localLogger;
            _addressBookService = addressBookService;
            _taskRepository = taskRepository;
            _messageRepository = messageRepository;
            _emailFolderService = emailFolderService;
        }

        public void Handle(SendEmailImapMessage message)
        {
            var emailMessage = message.Message;
            var task = message.Task;
            try
            {
                // StartNew runs SaveLink on the thread pool. Its exception surfaces only at Wait
                // below, wrapped in an AggregateException.
                var allWaitHandle = Task.Factory.StartNew(() => { _addressBookService.SaveLink(emailMessage.To, message.User); });
                if (task != null)
                {
                    _ = _taskRepository.Get(task.Id).Status;
                    // The task goes to Active before the send and to Completed after it. With no
                    // task attached, both saves are skipped.
                    task.Status = UserTaskStatus.Active;
                    _taskRepository.Save(task);
                }
                _localLogger.Info($"Send imap: {emailMessage.From.Address};{emailMessage.Subject}");
                _emailService.SendImap(emailMessage, message.User);
                if (task != null)
                {
                    task.Status = UserTaskStatus.Completed;
                    _taskRepository.Save(task);
                }
                // If saving links fails, the error is logged and the sent message and completed
                // task are left as they are.
                try
                {
                    allWaitHandle.Wait();
                }
                catch (Exception linkEx)
                {
                    _localLogger.Error(linkEx.Message, linkEx);
                }
            }
            catch (Exception ex)
            {
                if (task != null)
                {
                    task.Status = UserTaskStatus.Error;
                    _taskRepository.Save(task);
                }
                // The failed message is reset to unsent and unread so it is stored as a draft. If
                // no Draft folder exists, it keeps its current FolderId.
                emailMessage.WasSent = false;
                emailMessage.WasRead = false;
                var draft = _emailFolderService.GetEmailFolders(EmailFolderType.Draft, message.User).FirstOrDefault();
                if (draft != null)
                    emailMessage.FolderId = draft.Id;
                // This save happens after the task is marked Error, so if it throws, the exception
                // leaves the handler with the task already recorded as Error.
                _messageRepository.Save(new List<EmailMessage> { emailMessage });
                _localLogger.Error(ex.Message, ex);
            }
        }
    }
}
