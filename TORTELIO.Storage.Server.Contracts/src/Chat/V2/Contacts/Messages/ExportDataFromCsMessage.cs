/*
 * Requests an export for a user, keyed by a Guid string and a CS user id, optionally limited to
 * calendar data or to files.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class ExportDataFromCsMessage
    {
        public bool CalendarOnly { get; set; }


        public string Guid { get; set; }


        public User User { get; set; }


        public string CsUserId { get; set; }


        public bool OnlyFiles { get; set; }
    }
}
