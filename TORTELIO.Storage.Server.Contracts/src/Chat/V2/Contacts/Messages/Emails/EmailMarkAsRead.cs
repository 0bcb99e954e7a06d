/*
 * One email's read-state change: which message, owner and folder, the new read flag, plus hash,
 * uid, date and recipient fields.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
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
