/*
 * Queues a folder-refresh request on the message bus for each active mailbox. Execute reads the
 * short records of active emails and publishes one RefreshEmailFoldersMessage per mailbox in
 * parallel, with a user built from the record's user id and address. A failure to publish is
 * logged with the address and does not stop the other mailboxes.
 */
using System;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class RefreshImapFoldersCommand : ICommand
    {
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IEmailFolderService _emailFolderService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILogger _logger;
        private readonly IUserRepository _userRepository;

        public RefreshImapFoldersCommand(IUserEmailRepository userEmailRepository, IEmailFolderService emailFolderService, ISingleRmqBus singleRmqBus, ILoggerFactory factory, IUserRepository userRepository)
        {
            _logger = factory.CreateLogger<RefreshImapFoldersCommand>();
            _userEmailRepository = userEmailRepository;
            _emailFolderService = emailFolderService;
            _singleRmqBus = singleRmqBus;
            _userRepository = userRepository;
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Parallel.ForEach publishes from several threads at once, so message order is not fixed;
        /// Execute returns only after every mailbox has been handled.
        /// </summary>
        public void Execute()
        {
            var models =  _userEmailRepository.GetShortActiveEmails();
            _logger.LogInformation("Start refresh imap command" );

            Parallel.ForEach(
                models,
                email =>
                {
                    try
                    {
                        // Only Id and Email are set on this user, which is built fresh from the
                        // email record for each message.
                        var user = new User()
                                   {
                                       Id = email.UserId,
                                       Email = email.Email
                                   };

                        _singleRmqBus.Publish(new RefreshEmailFoldersMessage()
                                           {
                                               User = user
                                              , EmailId = email.Id
                                              , EmailAddress = email.Email
                                           });

                    }
                    catch (Exception e)
                    {
                        // Catching inside the loop body keeps one failed mailbox from ending the
                        // loop, which would otherwise surface as an AggregateException.
                        _logger.LogError(e, "email:" + email.Email + ";" + e.Message);
                    }
                });
        }

        /// <param name="email">Почтовый ящик</param>
        /// <param name="user">Пользователь</param>
        /// <param name="folder">Папка</param>
        private void SendRefreshMessage(UserEmail email, User user, EmailFolder folder)
        {
            // Publishes a request to refresh the items of a single folder, identified by the
            // folder id together with the given user, after logging the folder name and user id.
            _logger.LogInformation($"Send message refresh imap folder {folder.Name} message for user: {email.UserId}");

            _singleRmqBus.Publish(new RefreshEmailFolderItemsMessage()
                               {
                                   Request = new GetEmailMessageRequest()
                                             {
                                                 User = user
                                                 , FolderId = folder.Id
                                             }
                               });
        }
    }
}
