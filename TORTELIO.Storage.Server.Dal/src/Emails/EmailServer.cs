using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    /// <summary>
    /// Mail server settings for a customer. Integration is a public field, not a property, so
    /// serializers that handle only properties skip it.
    /// </summary>
    public sealed class EmailServer
    {
        /// <summary>
        /// Новое поле, содержащие информаицю об интеграции с почтовым сервером.
        /// Заполняется при помощи специального провайдера. Не имеет сеттеров.
        /// </summary>
        public EmailServerIntegrationSettings Integration;

        /// <summary>
        /// Имя для почтового сервера.
        /// </summary>
        /// <value>The name of the smtp.</value>
        public string Name { get; set; }

        /// <summary>
        /// Id почтового сервера.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Imap сервер.
        /// </summary>
        /// <value>The imap server.</value>
        public string ImapServer { get; set; }

        /// <summary>
        /// Порт IMAP..
        /// </summary>
        public int ImapPort { get; set; }

        /// <summary>
        /// SMTP сервер.
        /// </summary>
        /// <value>The smtp server.</value>
        public string SmtpServer { get; set; }

        /// <summary>
        /// Порт SMTP.
        /// </summary>
        public int SmtpPort { get; set; }

        /// <summary>
        /// POP сервер.
        /// </summary>
        /// <value>POP server.</value>
        public string PopServer { get; set; }

        /// <summary>
        /// Порт POP.
        /// </summary>
        public int PopPort { get; set; }

        /// <summary>
        /// Connection types are plain ints, while login types use EmailLoginType.
        /// </summary>
        public int PopConnectionType { get; set; }

        /// <summary>
        /// Способ аунтефикации и шифрования.
        /// </summary>
        public EmailLoginType SmtpLoginType { get; set; }

        public int SmtpConnectionType { get; set; }

        public int ImapConnectionType { get; set; }

        /// <summary>
        /// Способ аунтефикации и шифрования.
        /// </summary>
        public EmailLoginType ImapLoginType { get; set; }

        public int CustomerId { get; set; }

        /// <summary>
        /// Domains holds all domains in one string, not a list.
        /// </summary>
        public string Domains { get; set; }

        public string Json { get; set; }

        /// <summary>
        /// Prints Id, customer, domains and name only; hosts, ports and Json stay out of the text.
        /// </summary>
        public override string ToString ()
        {
            return $"Id:{Id};CustomerId:{CustomerId};Domains:{Domains};Name:{Name}";
        }
    }
}
