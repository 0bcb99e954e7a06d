/*
 * Span a calendar view covers, from one day up to a year.
 */
namespace TORTELIO.Storage.Server.Dal.Calendars
{
    public enum CalendarViewPeriod
    {
        Day = 0,
        WorkingWeek = 1,
        FullWeek = 2,
        Month = 3,
        Year = 4
    }
}
