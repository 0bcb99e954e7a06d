using System.Net.Mail;

namespace TORTELIO.Storage.Server.Processing.Services.Emails
{
    /// <summary>
    /// Thin wrapper over one SmtpClient; sends are synchronous and share that client.
    /// </summary>
    public class MailSender
    {
        /// <summary>
        /// Settings are copied once, so later changes to the configuration do not reach the client.
        /// </summary>
        public MailSender(EmailConfiguration configuration) : this(new SmtpClient
        {
            Port = configuration.Port,
            Host = configuration.Host,
            DeliveryMethod = configuration.DeliveryMethod,
            UseDefaultCredentials = configuration.UseDefaultCredentials,
            Credentials = configuration.Credentials,
            EnableSsl = configuration.EnableSsl,
        })
        { }

        public MailSender(SmtpClient smtpClient)
        {
            _smtpClient = smtpClient;
        }

        public void Send(MailMessage message)
        {
            _smtpClient.Send(message);
        }

        private readonly SmtpClient _smtpClient;
    }
}
