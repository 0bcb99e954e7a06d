/*
 * Selects email message data by a list of ids, a folder id and a UID span from MinUid to MaxUid.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public class GetEmailMessageDataRequest
    {
        public IList<long> Ids { get; set; }

        public long FolderId { get; set; }

        public long MinUid { get; set; }

        public long MaxUid { get; set; }
    }
}
