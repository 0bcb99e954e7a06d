/*
 * Names a user's mailbox by email id and address for a folder refresh message.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class RefreshEmailFoldersMessage
    {
        public User User { get; set; }

        public long EmailId { get; set; }

        public string EmailAddress { get; set; }
    }
}
