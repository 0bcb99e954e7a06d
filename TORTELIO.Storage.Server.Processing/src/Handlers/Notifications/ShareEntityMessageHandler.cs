/*
 * Sends notification e-mails when folders, documents or projects are shared. Handle first looks up
 * the customer's notification sender and stops with an error log when none is set up.
 * GetSendEmailMessage then builds one templated subject and HTML body per shared entity id,
 * filling in the entity name, link, logo, sharer's name and the access text from GetRigths.
 * Recipients are the request's user ids plus the members of any given roles, with duplicates
 * removed, keeping only users with an e-mail address. Each entity message is copied once per
 * recipient, and all copies go out in one SendSmtp call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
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
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public sealed class ShareEntityMessageHandler : IMessageHandler<ShareEntityMessage>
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
        private readonly ILogger _logger;

        public ShareEntityMessageHandler(IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory, ISingleRmqBus singleRmqBus, IDocumentService documentService, IProjectRepository projectRepository, IEmailService emailService, IRoleService roleService, IDirectoryService directoryService, IEmailNotifyService emailNotifyService, IUserService userService)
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
            _logger = loggerFactory.CreateLogger<ShareEntityMessageHandler>();

        }

        /// <summary>
        /// Returns one message per id in Request.Ids, in that order, with no recipients set,
        /// because Handle adds those. The From address is the notification sender, not the user who
        /// shared.
        /// </summary>
        private List<EmailMessage> GetSendEmailMessage(ShareEntityMessage message, User customerUser)
        {
            var emailMessages = new List<EmailMessage>();
            var request = message.Request;
            var initUser = request.User;
            var from = new EmailMessageAddress { Name = customerUser.Contact.GetFullName(), Address = customerUser.Email };
            var logo = EmailTemplatesHelper.EmailLogo(_messageSettingsService);

            foreach (var entityId in message.Request.Ids)
            {
                string entityName;
                string siteUrl;
                string key;
                string subject;
                string html;
                EmailMessage emailMessage;
                var processKey = "Notification";
                // EntityType belongs to the request, so every id in one call takes the same
                // branch. For a File share of id 42 the link is the SiteUrl setting plus
                // "/doc.html?id=42", and the key is ShareDocument. The name falls back to "File"
                // when no document is found.
                switch (request.EntityType)
                {
                    case EntityTypes.Folder:
                        entityName = EntityTypes.Folder.ToString();
                        key = "ShareDefault";
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

                        key = "ShareFolder";
                        siteUrl = $"{siteUrl}/docs/{entityId}";
                        // A missing directory leaves the enum name "Folder" as the entity name.
                        entityName = _directoryService.GetDirectory(entityId)?.Name ?? entityName;

                        break;
                    case EntityTypes.File:
                        entityName = EntityTypes.File.ToString();
                        key = "ShareDefault";
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

                        key = "ShareDocument";
                        siteUrl = $"{siteUrl}/doc.html?id={entityId}";
                        var doc = _documentService.GetDocuments(new List<long> { entityId }).FirstOrDefault();
                        if (doc != null)
                        {
                            entityName = doc.Name;
                        }

                        break;

                    case EntityTypes.Project:
                        entityName = EntityTypes.Project.ToString();
                        key = "ShareDefault";
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

                        key = "ShareProject";
                        logo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
                        // Project links are built on the ProjectsUrl setting instead of SiteUrl,
                        // for example ProjectsUrl plus "/folders/7".
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                        siteUrl = $"{siteUrl}/folders/{entityId}";
                        var project = _projectRepository.Get(new List<long>() { entityId }).FirstOrDefault();
                        if (project != null)
                        {
                            entityName = project.Name;
                        }

                        break;
                    // Other entity types use the ShareDefault templates, link to the bare site URL
                    // and use the enum value as the entity name.
                    default:
                        entityName = request.EntityType.ToString();
                        key = "ShareDefault";
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
                        break;
                }

                // Template keys are composed as Notification.<key>.Subject and .Html, for example
                // Notification.ShareFolder.Subject. When a setting is missing, the fallback text
                // contains the full key, so the mail shows which setting is absent.
                subject = processKey + "." + key + ".Subject";
                html = processKey + "." + key + ".Html";

                subject = _messageSettingsService.GetDefault(subject, "Ключ не найден " + subject);

                html = _messageSettingsService.GetDefault(html, "Ключ не найден " + html);

                subject = subject.Replace("{{type}}", entityName);

                html = html.Replace("{{logo}}", logo);
                // The sharer's name and the entity name are HTML-encoded before they go into the
                // body. The logo, URL and rights text are inserted as they are.
                html = html.Replace("{{name}}", WebUtility.HtmlEncode(initUser.Contact.GetFullName()));
                html = html.Replace("{{url}}", siteUrl);
                html = html.Replace("{{entityname}}", WebUtility.HtmlEncode(entityName));
                var rights = GetRigths(request);
                // The placeholder is spelled {{rigths}}, and templates must use that exact
                // spelling for the rights text to appear.
                html = html.Replace("{{rigths}}", rights);



                emailMessage = new EmailMessage
                {
                    Subject = subject,
                    HtmlBody = html,
                    From = from
                };

                emailMessages.Add(emailMessage);
            }

            return emailMessages;
        }

        /// <summary>
        /// Maps the request's access type to display text from settings, each with a built-in
        /// default. An access type not listed keeps its enum name.
        /// </summary>
        private string GetRigths(ShareEntityRequest request)
        {
            string rights = request.Type.ToString();

            switch (request.Type)
            {
                case AccessType.Read:
                    rights = _messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение");
                    break;
                case AccessType.Comment:
                    rights = _messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование");
                    break;
                case AccessType.Write:
                    rights = _messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись");
                    break;
                case AccessType.Delete:
                    rights = _messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление");
                    break;
                case AccessType.Full:
                    rights = _messageSettingsService.GetDefault("AccessType.Full", "Полный доступ");
                    break;
            }

            return rights;
        }

        public void Handle(ShareEntityMessage message)
        {
            try
            {
                // The sender is chosen by the sharing user's customer id. It supplies the From
                // address and is also the user passed to SendSmtp.
                var customerUser = _emailNotifyService.GetSendUser(message.Request.User.CustomerId);
                _logger.LogInformation("ShareEntityMessage fo userId " + message.Request.User.Email);
                if (customerUser == null)
                {
                    _logger.LogError($"Please setup notification user for customerId{message.Request.User.CustomerId};ShareEntityMessage fo userId {message.Request.User.Email}");
                    return;
                }

                var emailMessages = GetSendEmailMessage(message, customerUser);

                var userIds = message.Request.UserIds;
                var toEmails = new List<string>();
                if (message.Request.RoleIds != null)
                {
                    // When only roles are given, an empty list is created to hold role members.
                    // When UserIds is present, role members are appended to that same list from
                    // the request.
                    userIds ??= new List<long>();
                    foreach (var roleId in message.Request.RoleIds)
                    {
                        userIds.AddRange(_roleService.GetUserIds(roleId));
                    }
                }

                if (userIds != null)
                {
                    // Overlapping roles can repeat ids: user ids [5] plus role members [5, 7] give
                    // [5, 7], so each user is fetched and mailed once.
                    userIds = userIds.Distinct().ToList();
                    foreach (var userId in userIds)
                    {
                        var userTo = _userService.Get(userId);
                        if (userTo != null && !string.IsNullOrWhiteSpace(userTo.Email))
                        {
                            // Recipients are formatted as "Full Name" <address>. Users who are not
                            // found or have a blank e-mail are skipped.
                            toEmails.Add($"\"{userTo.Contact.GetFullName()}\" <{userTo.Email}>");
                        }
                    }
                }

                // With no recipients nothing is sent, and the handler returns normally.
                if (toEmails.FastAny())
                {
                    var messages = new List<EmailMessage>();

                    foreach (var emailMessage in emailMessages)
                    {
                        // Each copy carries a single address, so recipients do not see each other.
                        // Two entity ids and three recipients give six messages.
                        foreach (var toEmail in toEmails)
                        {
                            messages.Add(new EmailMessage
                            {
                                Subject = emailMessage.Subject,
                                HtmlBody = emailMessage.HtmlBody,
                                From = emailMessage.From,
                                To = new List<string> { toEmail }
                            });
                        }
                    }

                    _emailService.SendSmtp(messages, customerUser);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                // After logging, the handler waits 200 ms and rethrows the original exception, so
                // the caller of Handle still receives the failure.
                Thread.Sleep(200);
                throw;
            }
        }
    }
}
