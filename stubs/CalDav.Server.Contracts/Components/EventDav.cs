// Stand-in for CalDav.Server.Contracts: a VEVENT.
using System;
using System.Collections.Generic;

namespace CalDav.Server.Contracts.Components
{
    public class EventDav : ICalendarObject
    {
        public string UID { get; set; }

        public int Sequence { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }

        /// <summary>UTC (Kind Utc), or the wall time in StartTimeZone, or a floating time (Kind Unspecified).</summary>
        public DateTime? Start { get; set; }

        public string StartTimeZone { get; set; }

        public DateTime? End { get; set; }

        public string EndTimeZone { get; set; }

        /// <summary>Start and End are dates (VALUE=DATE), End the day after the last one.</summary>
        public bool IsAllDay { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? LastModified { get; set; }

        public Recurrence RRule { get; set; }

        public List<DateTime> ExDate { get; set; }

        public DateTime? RecurrenceId { get; set; }

        public List<Attendee> Attendees { get; } = new List<Attendee>();
    }
}
