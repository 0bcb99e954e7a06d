/*
 * Flat mailbox row: address, password and owner, with the IMAP, SMTP and POP host, port and
 * connection type columns inline.
 */
using System;
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class UserEmailData
    {
        public long Id { get; set; }

        public string Email { get; set; }

        public string Password { get; set; }

        public long UserId { get; set; }

        /// <summary>
        /// Nullable, so a row can have no server id while still carrying its own inline host and
        /// port columns.
        /// </summary>
        public long? ServerId { get; set; }

        public string ImapServer { get; set; }

        public int ImapPort { get; set; }

        public string SmtpServer { get; set; }

        public int SmtpPort { get; set; }

        public string PopServer { get; set; }

        public int PopPort { get; set; }

        public int PopConnectionType { get; set; }

        public int SmtpConnectionType { get; set; }

        /// <summary>
        /// The connection types are plain ints here, not enums.
        /// </summary>
        public int ImapConnectionType { get; set; }

        public int CustomerId { get; set; }

        /// <summary>
        /// Type is kept as a string, unlike the int and enum types used elsewhere.
        /// </summary>
        public string Type { get; set; }
    }
}
