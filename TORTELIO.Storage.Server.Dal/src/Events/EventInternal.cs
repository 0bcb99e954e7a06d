/*
 * Flat event row that combines the event, its detail, recurrence, category, location and time zone
 * columns into one object. Many columns are nullable because they apply only to some events, such
 * as the recurrence fields or category details.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Events;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public sealed class EventInternal
    {
        /// <summary>
        /// CalendarTimeZoneId, TimeZoneId and EndTimeZoneId are separate nullable ints, so the
        /// start and end of an event can use different zones.
        /// </summary>
        public int? CalendarTimeZoneId { get; set; }
        /// <summary>
        /// EventId and Id are distinct fields, and DetailId is a third, separate id.
        /// </summary>
        public long EventId { get; set; }
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public bool? IsAllDay { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Date is required, while StartDate and EndDate are nullable.
        /// </summary>
        public DateTime Date { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int CalendarId { get; set; }
        public long DetailId { get; set; }
        public EventRecurringType Type { get; set; }
        public EventStatus Status { get; set; }
        /// <summary>
        /// The length is stored in seconds here, alongside separate Hours, Minutes and Seconds
        /// columns.
        /// </summary>
        public long DurationInSeconds { get; set; }
        public string Address { get; set; }
        public long? GeoId { get; set; }
        public DateTime LastModificationDate { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// A nullable int, not a bool.
        /// </summary>
        public int? IsFree { get; set; }
        public bool IsPrivate { get; set; }
        public bool HasParticipant { get; set; }
        public bool HasMaterials { get; set; }
        public string ExternalId { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// RecurringId through RecurringDayOfWeek are nullable, so each recurrence rule can fill in
        /// only the parts it needs.
        /// </summary>
        public long? RecurringId { get; set; }
        public int? RecurringInterval { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public int? RecurringDayNumber { get; set; }
        public int? RecurringMonthNumber { get; set; }
        public int? RecurringWeekNumber { get; set; }
        public DaysOfWeek? RecurringDayOfWeek { get; set; }
        public int? Count { get; set; }
        /// <summary>
        /// The category columns are inlined, so reading them needs no separate category lookup.
        /// </summary>
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int CategoryOrder { get; set; }
        public long? CategoryIconId { get; set; }
        public long? ParentId { get; set; }

        public int? TimeZoneId { get; set; }
        public int? EndTimeZoneId { get; set; }
        public int? OrganizerId { get; set; }
    }
}
