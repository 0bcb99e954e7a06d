/*
 * Holds one event's values as plain settable properties with no logic: identifiers and parent
 * link, owner, dates and duration, location, flags, recurrence settings and category details.
 * Being internal and sealed, it is visible only inside this assembly and cannot be subclassed.
 */
using System;
using TORTELIO.Storage.Server.Dal.Events.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Events
{
    internal sealed class EventInternal
    {
        /// <summary>
        /// Nullable, unlike EventId and Id, which are plain longs and read 0 when not assigned.
        /// </summary>
        public long? ParentId { get; set; }

        public long EventId { get; set; }

        public long Id { get; set; }

        public long OwnerId { get; set; }

        public string Description { get; set; }

        public string Name { get; set; }

        public DateTime Date { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int CalendarId { get; set; }

        public long DetailId { get; set; }

        public EventRecurringType Type { get; set; }

        public EventStatus Status { get; set; }

        /// <summary>
        /// Nothing here keeps this value consistent with Hours, Minutes and Seconds below; each is
        /// set on its own.
        /// </summary>
        public long DurationInSeconds { get; set; }

        public string Address { get; set; }

        public long? GeoId { get; set; }

        public DateTime LastModificationDate { get; set; }

        public bool IsPrivate { get; set; }

        public bool HasMaterials { get; set; }

        public bool HasParticipant { get; set; }

        public string ExternalId { get; set; }

        public long? RecurringId { get; set; }

        /// <summary>
        /// Most recurrence settings are nullable, so an unset value stays null rather than 0.
        /// </summary>
        public int? RecurringInterval { get; set; }

        public int Hours { get; set; }

        public int Minutes { get; set; }

        public int Seconds { get; set; }

        public int? RecurringDayNumber { get; set; }

        public int? RecurringMonthNumber { get; set; }

        public int? RecurringWeekNumber { get; set; }

        public DayOfWeekFlag? RecurringDayOfWeek { get; set; }

        public int? Count { get; set; }

        public int? CategoryId { get; set; }

        public string CategoryName { get; set; }

        /// <summary>
        /// Not nullable, so it reads 0 when unassigned even while CategoryId is null.
        /// </summary>
        public int CategoryOrder { get; set; }

        public long? CategoryIconId { get; set; }

        public string Uid { get; set; }
    }
}
