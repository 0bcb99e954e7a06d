using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Events
{
    /// <summary>
    /// Event query over the inherited StartDate and EndDate range.
    /// </summary>
    public sealed class EventDataRequest : DateIntervalBase
    {
        /// <summary>
        /// Use UserId and CustomerId for get calendar events.
        /// If user is null UserId and CustomerId use for get calendars and events and if user is not null use the same parameter from user object.
        /// </summary>
        public User User { get; set; }

        public List<long> EventIds { get; set; }

        public List<long> CalendarIds { get; set; }

        public List<long> AvailableCalendarIds { get; set; }

        public string Query { get; set; }

        public bool IsCheckParticipation { get; set; }

        /// <summary>
        /// Offset is a plain int that defaults to 0, while Count is nullable so it can stay unset.
        /// </summary>
        public int Offset { get; set; }

        public int? Count { get; set; }

        public SortMode Order { get; set; }

        /// <summary>
        /// Timezones is keyed by int id. The lists and this map are null unless the caller assigns
        /// them.
        /// </summary>
        public Dictionary<int, CalendarTimeZone> Timezones { get; set; }
    }
}
