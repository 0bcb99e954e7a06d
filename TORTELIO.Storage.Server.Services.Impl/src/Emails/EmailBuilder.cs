/*
 * Builds an email of a given type from the subject, HTML and text templates stored in the message
 * settings. Each template is filled from the request's parameters with string.Format. GetMessage
 * repackages the result for sending.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// Builds a mail of one kind from its templates in the message settings: "{Type}.Subject",
    /// "{Type}.Html" and "{Type}.Text", each filled in order from Param ({0}, {1}, ...). A kind
    /// without templates gives no mail (null).
    /// </summary>
    public sealed class EmailBuilder : IEmailBuilder
    {
        private readonly IMessageSettingsService _messageSettingsService;

        public EmailBuilder(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
        }

        public SendEmailMessage GetMessage(GetMessageEntity request)
        {
            var message = GetEmailMessage(request);
            // A type with no templates gives a null message here as well.
            return message == null ? null : new SendEmailMessage
            {
                ToEmail = request.Email,
                Subject = message.Subject,
                HtmlBody = message.HtmlBody,
                TextBody = message.Body
            };
        }

        public EmailMessage GetEmailMessage(GetMessageEntity request)
        {
            var subject = _messageSettingsService.Get($"{request.Type}.Subject");
            var html = _messageSettingsService.Get($"{request.Type}.Html");
            // A text template alone is not enough; the subject or the HTML template must exist.
            if (subject == null && html == null)
                return null;

            // Example: the template "Hello {0}" with Param ["Ann"] gives "Hello Ann". A
            // placeholder beyond the supplied parameters makes string.Format throw a
            // FormatException.
            var param = request.Param ?? new object[0];
            return new EmailMessage
            {
                To = new List<string> { request.Email },
                Subject = string.Format(subject ?? string.Empty, param),
                HtmlBody = string.Format(html ?? string.Empty, param),
                Body = string.Format(_messageSettingsService.Get($"{request.Type}.Text") ?? string.Empty, param)
            };
        }
    }
}
