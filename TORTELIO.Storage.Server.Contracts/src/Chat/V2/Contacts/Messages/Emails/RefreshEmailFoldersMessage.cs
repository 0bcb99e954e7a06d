/*
 * Names the user whose email folder list should be refreshed.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public sealed class RefreshEmailFoldersMessage
    {
        public User User { get; set; }
    }
}
