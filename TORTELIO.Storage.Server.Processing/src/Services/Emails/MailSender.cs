using System;
using System.Net.Mail;

namespace TORTELIO.Storage.Server.Processing.Services.Emails
{
    /// <summary>
    /// Thin wrapper over SmtpClient; sends are synchronous, each on a new client and connection: a
    /// server closes a connection left idle, and a kept client would find that out only by failing
    /// its next send.
    /// </summary>
    public class MailSender
    {
        /// <summary>
        /// Settings are read at each send, so later changes to the configuration reach the next one.
        /// </summary>
        public MailSender(EmailConfiguration configuration) : this(() => new SmtpClient
        {
            Port = configuration.Port,
            Host = configuration.Host,
            DeliveryMethod = configuration.DeliveryMethod,
            UseDefaultCredentials = configuration.UseDefaultCredentials,
            Credentials = configuration.Credentials,
            EnableSsl = configuration.EnableSsl,
        })
        { }

        public MailSender(Func<SmtpClient> newSmtpClient)
        {
            _newSmtpClient = newSmtpClient;
        }

        public void Send(MailMessage message)
        {
            using var smtpClient = _newSmtpClient();
            smtpClient.Send(message);
        }

        private readonly Func<SmtpClient> _newSmtpClient;
    }
}
