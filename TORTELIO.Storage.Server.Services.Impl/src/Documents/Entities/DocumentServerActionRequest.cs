/*
 * Carries an action request for a single document id, with a message, lists of email addresses and
 * user ids, and the acting user.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentServerActionRequest
    {
        public long DocumentId { get; set; }
        public string Message { get; set; }
        public List<string> Emails { get; set; }
        public List<long> UserIds { get; set; }
        public User User { get; set; }
    }
}
