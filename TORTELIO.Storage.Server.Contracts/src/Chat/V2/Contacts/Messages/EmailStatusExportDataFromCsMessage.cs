/*
 * Carries a single CalendarOnly flag and no other fields.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class EmailStatusExportDataFromCsMessage
    {
        public bool CalendarOnly { get; set; }
    }
}
