/*
 * Sends a single email over SMTP and then reports the outcome to an audit queue. The sender
 * address and mail server settings are read once in the constructor. Handle builds an audit
 * record, SendEmail fills it with the message as it was built, and SendAudit sends it on both
 * success and failure. AuditSentEmail and SentMessage are the shape of that audit payload.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Processing.Services.Emails;
using System;
using System.Net.Mail;
using System.Text;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public class SendEmailMessageHandler : IMessageHandler<SendEmailMessage>
    {
        private readonly ILogger _logger;
        private readonly MailAddress _from;
        private readonly MailSender _mailSender;
        private readonly IBusManager _busManager;

        public SendEmailMessageHandler(ILoggerFactory logger, ISettings settings, IBusManager busManager)
        {
            _logger = logger.CreateLogger("default");
            _busManager = busManager;


            var fromEmail = MessageHandlerSettingsHelper.GetAttStrValue(settings, "fromEmail");
            var fromName = MessageHandlerSettingsHelper.GetAttStrValue(settings, "fromName", "TORTELIO Office");

            // The sender address and the mail sender are created only when fromEmail is
            // configured. The SMTP login is the sender address itself, and the display name
            // defaults to TORTELIO Office.
            if (!string.IsNullOrEmpty(fromEmail))
            {
                _from = new MailAddress(fromEmail, fromName);
                _mailSender = new MailSender(new EmailConfiguration
                {
					Login = fromEmail,
					Password = MessageHandlerSettingsHelper.GetAttStrValue(settings, "password"),
					Host = MessageHandlerSettingsHelper.GetAttStrValue(settings, "host"),
					Port = MessageHandlerSettingsHelper.GetAttIntValue(settings, "port"),
				});
			}
        }

        public void Handle(SendEmailMessage message)
        {
            // The audit keeps the incoming message as received, so it records what was requested
            // even when the send is skipped or fails.
            var audit = new AuditSentEmail() { OriginalMessage = message };
            try
            {
                SendEmail(message, audit);
                SendAudit(audit);
            }
            catch (Exception ex)
            {
                // A failure still produces an audit entry with the full exception text before the
                // exception is rethrown to the caller.
                audit.Exception = ex.ToString();
                SendAudit(audit);
                throw;
            }
        }

        private void SendEmail(SendEmailMessage message, AuditSentEmail audit)
        {
            // An empty or missing recipient is not thrown as an error: the reason goes into the
            // audit, nothing is sent, and Handle still sends that audit.
            if (string.IsNullOrEmpty(message?.ToEmail))
            {
                audit.Exception = "'ToEmail' field is empty";
                return;
            }
            var toEmailAddress = new MailAddress(message.ToEmail, message.ToName);
            var mailMessage = new MailMessage(_from, toEmailAddress)
            {
                Subject = message.Subject,
                BodyEncoding = Encoding.UTF8,
                SubjectEncoding = Encoding.UTF8
            };
            // Text and HTML bodies become separate alternate views, so the message can carry both.
            // IsBodyHtml is set only when an HTML body is present.
            if (!string.IsNullOrWhiteSpace(message.TextBody))
            {
                var plainView = AlternateView.CreateAlternateViewFromString(
                    message.TextBody, Encoding.UTF8, "text/plain");
                mailMessage.AlternateViews.Add(plainView);
            }
            if (!string.IsNullOrWhiteSpace(message.HtmlBody))
            {
                var htmlView = AlternateView.CreateAlternateViewFromString(
                    message.HtmlBody, Encoding.UTF8, "text/html");
                mailMessage.AlternateViews.Add(htmlView);
                mailMessage.IsBodyHtml = true;
            }

            // The audit snapshot is filled before Send, so a send that throws still reports the
            // addresses, subject and bodies it tried to deliver.
            audit.SentMessage = new SentMessage
            {
                From = _from.Address,
                To = toEmailAddress.Address,
                Subject = message.Subject,
                TextBody = message.TextBody,
                HtmlBody = message.HtmlBody
            };
            _mailSender.Send(mailMessage);
            _logger.LogDebug("Sent message for user <" + message.ToEmail + "> type <" + message.Subject + ">");
        }

        private void SendAudit(AuditSentEmail message)
        {
            // Audits go to the fixed destination Audit.SendedEmails with sendAudit set to false.
            _busManager.Send<AuditSentEmail>("Audit.SendedEmails", message, sendAudit:false);
        }
    }

    /// <summary>
    /// Audit payload for one send attempt. Exception holds either the exception text or the
    /// empty-recipient reason, and SentMessage stays null when no mail was built.
    /// </summary>
    public class AuditSentEmail
    {
        public SendEmailMessage OriginalMessage { get; set; }
        public string Exception { get; set; }

        public SentMessage SentMessage { get; set; }
    }

    /// <summary>
    /// Copy of the sender and recipient addresses, subject and bodies of the mail handed to the
    /// sender.
    /// </summary>
    public class SentMessage
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string TextBody { get; set; }
        public string HtmlBody { get; set; }
    }
}
