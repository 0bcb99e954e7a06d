/*
 * Carries a batch of read-state changes. Each change names an email by id, owner and folder with
 * its new WasRead flag, plus checksum, UID, optional date and recipient list.
 */
using System.Collections.Generic;
using System;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class MarkAsReadEmailMessage
    {
        public List<EmailMarkAsRead> Items { get; set; }
    }

    public sealed class EmailMarkAsRead
    {
        public long Id { get; set; }

        public long OwnerId { get; set; }

        public long FolderId { get; set; }

        public bool WasRead { get; set; }

        public string CsMd5 { get; set; }

        public string CsUid { get; set; }

        public DateTime? Date { get; set; }

        public List<string> To { get; set; }
    }
}
