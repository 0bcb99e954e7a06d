/*
 * Holds the SMTP settings that a mail sender reads; the credential is built lazily from Login and
 * Password unless set directly.
 */
using System.Net;
using System.Net.Mail;

namespace TORTELIO.Storage.Server.Processing.Services.Emails
{
    public class EmailConfiguration
    {
        public string Login { get; set; }
        public string Password { get; set; }
        private NetworkCredential _networkCredential;

        /// <summary>
        /// Built at first read and cached, so Login or Password changed later no longer reach it;
        /// setting null makes the next read build a new one.
        /// </summary>
        public NetworkCredential Credentials
        {
            get => _networkCredential ?? (_networkCredential = new NetworkCredential(Login, Password));
            set => _networkCredential = value;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public bool EnableSsl { get; set; } = true;
        public SmtpDeliveryMethod DeliveryMethod { get; set; }
    }
}
