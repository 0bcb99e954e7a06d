/*
 * Walks every user returned by the community-server repository, exports each one into this storage
 * for the configured customer, then copies that user's mail read and removal flags onto the
 * exported user's Inbox. Handle drives the loop and pages through each user's message infos by
 * highest id, and Process turns each page into id lists and applies them through the e-mail
 * services. A failure for one user is logged and the loop moves on to the next user.
 */
using System;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
    public sealed class EmailStatusExportDataFromCsMessageHandler : IMessageHandler<EmailStatusExportDataFromCsMessage>
    {
        private readonly ICommunityServerRepository _communityServerRepository;
        private readonly IEmailService _emailService;
        private readonly IExportUsersService _exportUsersService;
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEmailMessageRepository _emailMessageRepository;

        private readonly ILogger _logger;
        /// <summary>
        /// The customer of the exported users: the handler's "customer" setting, 1 when absent.
        /// </summary>
        private readonly int _customerId;

        public EmailStatusExportDataFromCsMessageHandler(ICommunityServerRepository communityServerRepository, IEmailService emailService, IExportUsersService exportUsersService, IEmailFolderService emailFolderService, IEmailMessageRepository emailMessageRepository, ILoggerFactory loggerFactory, ISingleRmqBus bus, ISettings settings)
        {
            _communityServerRepository = communityServerRepository;
            _emailService = emailService;
            _exportUsersService = exportUsersService;
            _emailFolderService = emailFolderService;
            _emailMessageRepository = emailMessageRepository;
            _logger = loggerFactory.CreateLogger<EmailStatusExportDataFromCsMessageHandler>();
            _customerId = MessageHandlerSettingsHelper.GetAttIntValue(settings, "customer", 1);
        }

        public void Handle(EmailStatusExportDataFromCsMessage message)
        {
            var userInfos = _communityServerRepository.GetUserInfoAll();
            foreach (var commandInfo in userInfos)
            {
                try
                {
                    var minId = 0;
                    // The exported storage user is passed to every Process call made for this
                    // external user.
                    var user = _exportUsersService.ExportUser(UserExportData.MapUser(commandInfo), _customerId);
                    var messages = _communityServerRepository.GetEmailMessageInfo(commandInfo.ExternalId);
                    // Each further page is requested after the largest id of the previous page: a
                    // page with ids 10, 11, 15 leads to a call passing 15. The loop ends when a
                    // page comes back null or empty.
                    while (messages != null && messages.Count > 0)
                    {
                        Process(user, messages);
                        if (messages.Any())
                        {
                            minId = messages.Max(x => x.Id);
                            messages = _communityServerRepository.GetEmailMessageInfo(commandInfo.ExternalId, minId);
                        }

                        _logger.LogInformation($"{user.Id};count: {messages.Count}");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per user and logged with the user's e-mail and external
                    // id, and processing continues with the next user.
                    _logger.LogError(ex, "Calendar:" + commandInfo.Email + ";ExternalId:" + commandInfo.ExternalId + ";" + ex.Message);
                }
            }
        }

        private void Process(User user, System.Collections.Generic.List<Dal.Export.CommunityServer.Entities.ExportEmailMessageInfo> messages)
        {
            var read = new System.Collections.Generic.List<long>();
            var remove = new System.Collections.Generic.List<long>();
            // Only the first Inbox folder returned is used, and the read and delete calls below
            // all target it.
            var folders = _emailFolderService.GetEmailFolders(Contracts.Entities.Email.EmailFolderType.Inbox, user);
            var folder = folders.FirstOrDefault();
            foreach (var messageInfo in messages)
            {
                // The Uidl text before the first '-' is parsed as the message's external id, so
                // "123-abc" gives 123. long.Parse throws on non-numeric text, which ends this
                // user's processing through the catch in Handle.
                var uis = messageInfo.Uidl.Split("-");
                if (uis.Length > 0)
                {
                    var externalId = long.Parse(uis[0]);

                    // Removed messages are marked read and then deleted from the Inbox below.
                    if (messageInfo.IsRemoved == 1)
                    {
                        read.Add(externalId);
                        remove.Add(externalId);
                        continue;
                    }

                    // A message that is not removed and has Unread 0 is only marked read, not
                    // deleted.
                    if (messageInfo.Unread == 0)
                    {
                        read.Add(externalId);
                    }
                }
            }

            // Only stored messages not yet read are kept, so MarkAsRead receives just the ids
            // whose state changes.
            var msgs = _emailMessageRepository.GetByExternalId(folder.Id, read).Where(x => x.WasRead == false);

            if (read.FastAny())
            {
                _emailService.MarkAsRead(msgs.Select(x => x.Id).ToArray(), folder.Id, user, true);
            }

            if (remove.FastAny())
            {
                // DeleteUids takes the external ids directly, while MarkAsRead above takes stored
                // message ids.
                _emailService.DeleteUids(remove, folder.Id, user);
            }
        }
    }
}
