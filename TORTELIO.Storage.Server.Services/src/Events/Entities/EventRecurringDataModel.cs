using System;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    /// <summary>
    /// Repeat rule of an event as the client sends it; the fields are those of EventRecurring.
    /// </summary>
    public class EventRecurringDataModel
    {
        public long Id { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? Interval { get; set; }

        public int Hours { get; set; }

        public int Minutes { get; set; }

        public int Seconds { get; set; }

        public int? DayNumber { get; set; }

        public int? MonthNumber { get; set; }

        public int? WeekNumber { get; set; }

        public int? Count { get; set; }

        public DaysOfWeek? DayOfWeek { get; set; }
    }
}
