/*
 * Builds and sends email notifications about project task activity. Notify first looks up the
 * customer's sending account, and stops with a warning if there is none. It then calls
 * GetSendEmailMessage, which fills a subject and HTML template chosen by the activity type, and
 * collects the recipients: the task performer and the author. It makes one copy of the message for
 * each recipient and hands them all to the email service in a single SMTP call. Any exception is
 * logged and swallowed, so a failed notification never reaches the caller.
 */
using TORTELIO.Storage.Server.Common;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.Impl.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl.Projects
{
    public sealed class ProjectNotificationsService: IProjectNotificationsService
    {
        /// <summary>
        /// Source of the projects URL and the per-type subject and HTML templates; a missing key
        /// falls back to the default passed in.
        /// </summary>
        readonly IMessageSettingsService _messageSettingsService;
        readonly IEmailNotifyService _emailNotifyService;
        readonly IUserService _userService;
        readonly IEmailService _emailService;
        readonly ILogger _logger;

        public ProjectNotificationsService(
                IEmailNotifyService emailNotifyService,
                IUserService userService,
                ILoggerFactory loggerFactory,
                IMessageSettingsService messageSettingsService,
                IEmailService emailService)
        {
            _messageSettingsService = messageSettingsService;
            _userService = userService;
            _emailService = emailService;
            _logger = loggerFactory.CreateLogger<ProjectService>();
            _emailNotifyService = emailNotifyService;
        }

        /// <summary>
        /// Returns at most one message, or an empty list with an error log when task is null. For
        /// example, type "ProjectAddComment" reads "Notification.ProjectAddComment.Subject" and
        /// "...Html", and a missing key gives an empty template. The sender is the customer's send
        /// user, not the acting user.
        /// </summary>
        List<EmailMessage> GetSendEmailMessage(string type, string value, ProjectTask task, User user, User customerUser, string changes = "")
        {
            if(task == null)
            {
                _logger.LogError($"Task can not be null type:{type};value:{value};user.Id:{user.Id}");
                return new List<EmailMessage>();
            }
            var taskName = task.Title;
            var result = new List<EmailMessage>();
            var from = new EmailMessageAddress()
            {
                Name = customerUser.Contact.GetFullName(),
                Address = customerUser.Email
            };            
            var url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);            
            // With base "B", ProjectId 5 and Id 9 this gives "B/folders/5?task=9", which is
            // inserted into the body without encoding.
            url = $"{url}/folders/{task.ProjectId}?task={task.Id}";
            var subject = _messageSettingsService.GetDefault($"Notification.{type}.Subject", "");
            var htmlBody = _messageSettingsService.GetDefault($"Notification.{type}.Html", "");
            htmlBody = htmlBody.Replace("{{logo}}", EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService));
            var userName = user.Contact.GetFullName();
            // Names, titles and the value come from user data, so they are HTML-encoded before
            // they go into the body.
            htmlBody = htmlBody.Replace("{{username}}", WebUtility.HtmlEncode(userName));
            htmlBody = htmlBody.Replace("{{name}}", WebUtility.HtmlEncode(taskName));
            htmlBody = htmlBody.Replace("{{url}}", url);
            htmlBody = htmlBody.Replace("{{value}}", WebUtility.HtmlEncode(value));
            // Encoding turns the change list's "->" into "-&gt;" and keeps its line breaks as
            // plain newlines, which HTML shows as spaces.
            htmlBody = htmlBody.Replace("{{fields}}", WebUtility.HtmlEncode(changes));
            // The subject takes only {{username}} and {{name}}, filled raw and not HTML-encoded.
            subject = subject.Replace("{{username}}", userName);
            subject = subject.Replace("{{name}}", taskName);
            var message = new EmailMessage()
            {
                Subject = subject,
                HtmlBody = htmlBody,                
                From = from
            };
            result.Add(message);
            return result;
        }
    
        /// <summary>
        /// Requires a send user configured for user.CustomerId; old is not read here.
        /// </summary>
        public void Notify(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old)
        {
            try
            {
                var sendUser = _emailNotifyService.GetSendUser(user.CustomerId);
                if (sendUser == null)
                {
                    _logger.LogWarning($"Notification is not setup {user.CustomerId}");
                    return;
                }
                var list = new List<EmailMessage>();
                // Any activity type not listed leaves list empty, so no message is built for any
                // recipient.
                switch (projectTaskActivity.Type)
                {
                    case ProjectTaskActivityType.Status:                        
                        // A status change passes no value, so {{value}} becomes empty.
                        list = GetSendEmailMessage("ProjectChangedStatus", "", task, user, sendUser);
                        
                        break;
                    case ProjectTaskActivityType.Issue:
                        list = GetSendEmailMessage("ProjectAddNewTask", projectTaskActivity.Description, task, user, sendUser);
                        break;
                    case ProjectTaskActivityType.Assign:
                        list = GetSendEmailMessage("ProjectAssignTask", projectTaskActivity.Description, task, user, sendUser);
                        break;
                    case ProjectTaskActivityType.Change:
                        var sb = new StringBuilder();
                        if (projectTaskActivity.ChangeItems != null)
                        {
                            foreach (var item in projectTaskActivity.ChangeItems)
                            {                                
                                // Only items whose old and new values are both non-null are
                                // listed. Old "Open" and new "Done" give the line "Open->Done".
                                if (item.NewValue != null && item.OldValue != null)
                                {
                                    sb.AppendLine($"{item.OldValue ?? "Empty"}->{item.NewValue ?? "Empty"}");
                                }
                            }
                        }
                        list = GetSendEmailMessage("ProjectChangedTask", projectTaskActivity.Description, task, user, sendUser, sb.ToString());
                        break;
                    case ProjectTaskActivityType.Comment:
                        list = GetSendEmailMessage("ProjectAddComment", projectTaskActivity.Description, task, user, sendUser);
                        break;
                }
                _logger.LogInformation($"Notification task.Id:{task.Id}; user.Id:{user.Id}; type:{projectTaskActivity.Type}; count:{list.Count}");
                var usersIds = new List<long>();
                // The performer is notified even when they are the acting user, while the author
                // is skipped in that case.
                if (task.PerformerId != null)
                {
                    usersIds.Add(task.PerformerId.Value);
                }
                if (task.AuthorId != user.Id)
                {
                    usersIds.Add(task.AuthorId);
                }

                var users = new List<string>();
                if (usersIds != null)
                {
                    // If author and performer are the same person, Distinct leaves one id, so they
                    // get one email. For example, author 3, performer 3 and acting user 7 give [3,
                    // 3], which becomes [3].
                    usersIds = usersIds.Distinct().ToList();
                    foreach (var userId in usersIds)
                    {
                        var performerUser = _userService.Get(userId, false);
                        // Users who are not found or have no email are dropped without a log
                        // entry.
                        if (performerUser != null && !string.IsNullOrWhiteSpace(performerUser.Email))
                        {
                            // Builds a display-name address such as "Full Name" <mail>.
                            users.Add("\"" + performerUser.Contact.GetFullName() + "\" <" + performerUser.Email + ">");
                        }
                    }
                }
                if (usersIds.FastAny())
                {
                    var listNotifications = new List<EmailMessage>();
                    foreach (var item in list)
                    {
                        // Each recipient gets their own message with a single To entry, so
                        // recipients do not see each other.
                        foreach (var t in users)
                        {
                            listNotifications.Add(new EmailMessage()
                            {
                                Subject = item.Subject,
                                HtmlBody = item.HtmlBody,
                                From = item.From,
                                To = new List<string>() { t }                                            
                            });
                        }
                    }
                    // Every message goes out through the customer's send user account in one call.
                    _emailService.SendSmtp(listNotifications, sendUser);
                }
            }            
            catch (Exception ex)
            {
                // The exception is only logged, so the activity that triggered the notification is
                // not affected.
                _logger.LogError(ex, ex.Message);
            }
        }
    }
}
