/// Типы повторений для событий, тот же календарь только в привязке к
/// календарю
namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    public enum EventRecurringType
    {
        OneTime = 0,
        EachDay = 1,
        EachWeek = 2,
        EachMonth = 3,
        EachYear = 4,

        None = OneTime,
        NonRecurring = OneTime,
        Daily = EachDay,
        Weekly = EachWeek,
        Monthly = EachMonth,
        Yearly = EachYear
    }
}
