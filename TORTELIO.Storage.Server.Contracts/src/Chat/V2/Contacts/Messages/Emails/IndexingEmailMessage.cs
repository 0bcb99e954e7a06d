/*
 * Wraps a list of EmailMessage entities as one batch for indexing.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public sealed class IndexingEmailMessage
    {
        public List<EmailMessage> Items { get; set; }
    }
}
