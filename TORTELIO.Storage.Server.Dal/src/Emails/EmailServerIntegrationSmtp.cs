/*
 * Holds only a nullable mailbox id for the IMAP and SMTP integration.
 */
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class EmailServerIntegrationSmtp
    {
        public long? EmailId { get; set; }
    }
}
