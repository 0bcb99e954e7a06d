/*
 * Groups a folder id, a list of email messages, a count and an unread count, with no behaviour.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public sealed class GetEmailMessageResponse
    {
        public long FolderId { get; set; }

        public List<EmailMessage> Items { get; set; }

        public int Count { get; set; }

        public int UnreadCount { get; set; }
    }
}
