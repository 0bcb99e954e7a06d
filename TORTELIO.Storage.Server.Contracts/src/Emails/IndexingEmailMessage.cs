/*
 * Carries a batch of email messages for indexing in one list.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class IndexingEmailMessage
    {
        public List<EmailMessage> Items { get; set; }
    }
}
