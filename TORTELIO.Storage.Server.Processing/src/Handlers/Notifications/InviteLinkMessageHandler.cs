/*
 * Turns an invite-link message into one invitation email and sends it over SMTP on behalf of the
 * customer's notification user. Handle first resolves that user from the sharing user's customer
 * id and stops with only a log entry when none exists. Otherwise GetSendEmailMessage picks a
 * template family, link and display name by entity type, then fills the subject and HTML templates
 * from message settings. Any exception along the way is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    /// <summary>
    /// Builds the invitation email for a shared folder, document or project.
    /// </summary>
    public sealed class InviteLinkMessageHandler : IMessageHandler<InviteLinkMessage>
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IDocumentService _documentService;
        private readonly IProjectRepository _projectRepository;
        private readonly IEmailService _emailService;
        private readonly IRoleService _roleService;
        private readonly IDirectoryService _directoryService;
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IUserService _userService;
        /// <summary>
        /// Created in the constructor from the factory, with this handler's type as the log
        /// category.
        /// </summary>
        private readonly ILogger _logger;

        public InviteLinkMessageHandler(
            IMessageSettingsService messageSettingsService,
            ILoggerFactory loggerFactory,
            ISingleRmqBus singleRmqBus,
            IDocumentService documentService,
            IProjectRepository projectRepository,
            IEmailService emailService,
            IRoleService roleService,
            IDirectoryService directoryService,
            IEmailNotifyService emailNotifyService,
            IUserService userService)
        {
            _messageSettingsService = messageSettingsService;
            _singleRmqBus = singleRmqBus;
            _documentService = documentService;
            _projectRepository = projectRepository;
            _emailService = emailService;
            _roleService = roleService;
            _directoryService = directoryService;
            _emailNotifyService = emailNotifyService;
            _userService = userService;
            _logger = loggerFactory.CreateLogger<InviteLinkMessageHandler>();
        }

        /// <summary>
        /// Returns a one-item list. The sender is the customer's notification user, not the user
        /// who shared the item.
        /// </summary>
        private List<EmailMessage> GetSendEmailMessage(InviteLinkMessage message, User customerUser)
        {
            var emailMessageList = new List<EmailMessage>();
            // The sharing user fills the {{name}} placeholder, while the recipient address comes
            // from message.ToUser.
            var user = message.User;
            // The From address is the notification user's contact name and email, so the email
            // shows the customer account as sender, not the person who shared.
            var from = new EmailMessageAddress
            {
                Name = customerUser.Contact.GetFullName(),
                Address = customerUser.Email
            };

            // Default site logo from message settings; only the Project case swaps it.
            var emailLogo = EmailTemplatesHelper.EmailLogo(_messageSettingsService);
            // Without a successful name lookup, the entity type name is used as the displayed
            // entity name.
            var entityValue = message.LinkItem.EntityType.ToString();
            // Base site URL with its default; the Directory and Document cases append a path to
            // it. With base S and entity id 42, a directory gives S/docs/42 and a document gives
            // S/doc.html?id=42.
            var url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            // First segment of every settings key read below.
            var prefix = "Notification";
            // Second key segment; the switch below replaces it for the three known entity types.
            var prefixName = "ShareDefault";

            // Other entity types keep the ShareDefault templates and the bare site URL.
            switch (message.LinkItem.EntityType)
            {
                case EntityTypes.Directory:
                    prefixName = "ShareFolder";
                    url = $"{url}/docs/{message.LinkItem.EntityId}";
                    // The null-conditional keeps the type-name fallback when the directory is not
                    // found instead of throwing.
                    entityValue = _directoryService.GetDirectory(message.LinkItem.EntityId)?.Name ?? entityValue;
                    break;
                case EntityTypes.Document:
                    prefixName = "ShareDocument";
                    url = $"{url}/doc.html?id={message.LinkItem.EntityId}";
                    // The document lookup takes a list, so the single id is wrapped and only the
                    // first result is used; no match keeps the fallback name.
                    var docInfo = _documentService.GetDocuments(new List<long> {message.LinkItem.EntityId}).FirstOrDefault();
                    if (docInfo != null)
                    {
                        entityValue = docInfo.Name;
                    }
                    break;
                case EntityTypes.Project:
                    prefixName = "ShareProject";
                    // Projects use their own logo and base URL instead of the site ones.
                    emailLogo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
                    // Projects read their own base URL setting, with its own default, so a project
                    // with id 42 links to that base plus /folders/42.
                    url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                    url = $"{url}/folders/{message.LinkItem.EntityId}";
                    // Same single-id list lookup as for documents; a missing project keeps the
                    // type-name fallback.
                    var projectInfo = _projectRepository.Get(new List<long> {message.LinkItem.EntityId}).FirstOrDefault();
                    if (projectInfo != null)
                    {
                        entityValue = projectInfo.Name;
                    }
                    break;
            }

            // Keys look like "Notification.ShareFolder.Subject". A missing key falls back to text
            // naming that key.
            var key = $"{prefix}.{prefixName}.Subject";
            // The subject template is read first so its {{type}} placeholder can be filled with
            // the resolved entity name below.
            var subject = _messageSettingsService.GetDefault(key, $"Ключ не найден {key}");
            key = $"{prefix}.{prefixName}.Html";
            var html = _messageSettingsService.GetDefault(key, $"Ключ не найден {subject}");

            // Placeholders are replaced literally. The user and entity names are HTML-encoded,
            // while the logo and url are inserted as they are.
            subject = subject.Replace("{{type}}", entityValue);
            html = html.Replace("{{logo}}", emailLogo);
            html = html.Replace("{{name}}", WebUtility.HtmlEncode(user.Contact.GetFullName()));
            html = html.Replace("{{url}}", url);
            html = html.Replace("{{entityname}}", WebUtility.HtmlEncode(entityValue));

            // Only an HTML body is set here; the message carries exactly one recipient.
            var emailMessage = new EmailMessage
            {
                Subject = subject,
                HtmlBody = html,
                From = from,
                To = new List<string> { message.ToUser.Email }
            };

            emailMessageList.Add(emailMessage);

            return emailMessageList;
        }


        public void Handle(InviteLinkMessage message)
        {
            try
            {
                // Resolved before anything is built, because this user supplies both the From
                // address and the account passed to SendSmtp.
                var customerUser = _emailNotifyService.GetSendUser(message.User.CustomerId);

                // Logs the sharing user's email, not the recipient's, before the notification-user
                // check.
                _logger.LogInformation($"ShareEntityMessage fo userId {message.User.Email}");

                // With no notification user set up for the customer, the handler logs the problem
                // and returns without throwing.
                if (customerUser == null)
                {
                    _logger.LogError($"Please setup notification user for customerId{message.User.CustomerId};ShareEntityMessage fo userId {message.User.Email}");
                    return;
                }

                // The template and lookup work runs only after a notification user is known to
                // exist.
                var emailMessages = GetSendEmailMessage(message, customerUser);
                // Sends the one-item list using the customer's notification user as the sending
                // account.
                _emailService.SendSmtp(emailMessages, customerUser);
            }
            catch (Exception e)
            {
                // Passing the exception object keeps its stack trace in the log along with the
                // message text.
                _logger.LogError(e, e.Message);
                // Waits 200 ms after logging, then rethrows so the failure reaches the message
                // pipeline.
                System.Threading.Thread.Sleep(200);
                throw;
            }
        }
    }
}
