/*
 * Wraps a batch of read-state changes, one EmailMarkAsRead per email.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public sealed class MarkAsReadEmailMessage
    {
        public List<EmailMarkAsRead> Items { get; set; }
    }
}
