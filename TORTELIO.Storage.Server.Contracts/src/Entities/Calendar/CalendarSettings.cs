/*
 * Extends Calendar with the calendar id and the user id that these settings belong to.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities.Calendar
{
    public sealed class CalendarSettings : TORTELIO.Storage.Server.Contracts.Entities.Calendar.Calendar
    {
        public long CalendarId { get; set; }

        public long UserId { get; set; }
    }
}
