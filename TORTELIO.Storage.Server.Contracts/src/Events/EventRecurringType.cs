namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// Тип повторения события
    /// </summary>
    public enum EventRecurringType
    {
        /// <summary>
        /// Событие не повторяется
        /// </summary>
        OneTime = 0,
        /// <summary>
        /// Событие повторяется ежедневно (кажднодневное повторяющееся событие)
        /// В RCAL.SchedulingObjectRecurring данный вариант определяется записью Interval = EventIntervalType.Day (0)
        /// </summary>
        EachDay = 1,
        /// <summary>
        /// Событие повторяется каждую неделю.
        /// В RCAL.SchedulingObjectRecurring данный вариант определяется записью Interval = EventIntervalType.Weak (1)
        /// </summary>
        EachWeek = 2,
        /// <summary>
        /// Событие повторяется каждый месяц.
        /// В RCAL.SchedulingObjectRecurring данный вариант определяется записью Interval = EventIntervalType.Year (2) и ByMonthArray = [X]
        /// </summary>
        EachMonth = 3,
        /// <summary>
        /// Событие повторяется каждый год.
        /// В RCAL.SchedulingObjectRecurring данный вариант определяется записями Interval = EventIntervalType.Year (2), 
        /// ByMonthArray содержит только одну цифру (номер месяца (значения с 1 по 12)) и ByMonthDayArray содержит только одну цифру (значения с 1 по 31) 
        /// </summary>
        EachYear = 4,

        None = OneTime,
        NonRecurring = OneTime,
        Daily = EachDay,
        Weekly = EachWeek,
        Monthly = EachMonth,
        Yearly = EachYear
    }

}
