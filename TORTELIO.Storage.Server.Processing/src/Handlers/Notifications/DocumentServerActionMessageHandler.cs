/*
 * Handles a request about an event on a document: it loads the document, emails each listed user
 * who has an address, and saves one task per listed user. If the document is missing, it throws
 * before any email is sent or task is saved. The subject and bodies come from message settings,
 * with built-in fallbacks when a setting returns null. Every task stores the whole request as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Bralanor.Msa.Common.Services.MessageHandling;
using MimeKit;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public sealed class DocumentServerActionMessageHandler : IMessageHandler<DocumentServerActionRequest>
    {
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IEmailService _emailService;
        private readonly IUserRepository _userRepository;
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IMessageSettingsService _messageSettingsService;

        public DocumentServerActionMessageHandler (
            IEmailNotifyService emailNotifyService,
            IEmailService emailService,
            IUserRepository userRepository,
            IDocumentService documentService,
            ITaskRepository taskRepository,
            IMessageSettingsService messageSettingsService)
        {
            _emailNotifyService = emailNotifyService;
            _emailService = emailService;
            _userRepository = userRepository;
            _documentService = documentService;
            _taskRepository = taskRepository;
            _messageSettingsService = messageSettingsService;
        }

        /// <summary>
        /// Интегратор отправляет сообщение о событии в документе.
        /// </summary>
        public void Handle (DocumentServerActionRequest message)
        {
            // GetDocuments takes a list, so the single id is wrapped in one. Only the first result
            // is used.
            var ids = new List<long> {message.DocumentId};
            var document = _documentService.GetDocuments(ids).FirstOrDefault();
            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {message.DocumentId}");
            }

            // The site URL comes from settings, or from its default constant. For document id 42
            // the link is that base followed by "/doc.html?id=42".
            var docUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) + $"/doc.html?id={document.Id}";
            // The request is serialized once, and the same JSON goes into every saved task.
            var json = JsonConvert.SerializeObject(message);
            var users = _userRepository.Get(message.UserIds);
            // Кастомер отправителя
            var sendUser = _emailNotifyService.GetSendUser(message.User.CustomerId);
            var userTasks = new List<UserTask>();

            foreach (var user in users)
            {
                // A user with a blank or missing email gets no mail but still gets a task below.
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    // These settings are read again for each user. A configured template is used
                    // as stored, because this method inserts neither the link nor the message into
                    // it. Only the fallback HTML includes them, HTML-encoded.
                    var textPlain = _messageSettingsService.Get($"{MessageSettingsTypeEnum.ModifyDocument}|BodyText") ?? message.Message;
                    var textHtml = _messageSettingsService.Get($"{MessageSettingsTypeEnum.ModifyDocument}|BodyHtml") ?? $"<html><body><p>{WebUtility.HtmlEncode(message.Message)}</p><br><p><a href='{WebUtility.HtmlEncode(docUrl)}'>{WebUtility.HtmlEncode(document.Name)}</a></p></body></html>";

                    var emailMessage = new EmailMessage {
                        Subject =  _messageSettingsService.Get($"{MessageSettingsTypeEnum.ModifyDocument}|Subject") ?? "Добавлен комментарий к документу",
                        HtmlBody = textHtml,
                        Body = textPlain,
                        To = new List<string>{user.Email},
                    };

                    // An exception here ends the loop. Users already processed keep their mail and
                    // task, and later users get neither.
                    _emailService.SendSmtp(emailMessage, sendUser);
                }

                // The owner is the sending user and UserId is the recipient. Each task starts
                // InProcess.
                userTasks.Add(_taskRepository.Save(new UserTask
                {
                    OwnerId = message.User.Id,
                    Type = UserTaskType.DocumentServer,
                    Status = UserTaskStatus.InProcess,
                    Json = json,
                    UserId = user.Id
                }));
            }
        }
    }
}
