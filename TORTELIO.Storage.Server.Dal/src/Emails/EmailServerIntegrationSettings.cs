using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    /// <summary>
    /// Groups the SMTP and SSH integration parts; either part stays null until set.
    /// </summary>
    public sealed class EmailServerIntegrationSettings
    {
        public EmailServerIntegrationSettings ()
        {
        }

        /// <summary>
        /// Интеграция с почтовым сервером через сочетание IMAP и SMTP.
        /// </summary>
        public EmailServerIntegrationSmtp Smtp { get; set; }

        /// <summary>
        /// SSH интеграция.
        /// </summary>
        public SshEmailServerIntegrationSettings Ssh { get; set; }
    }
}
