/*
 * Ties a contact to an event with an attendance type, optional start and end times and a
 * description; it carries data only.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Events
{
    public sealed class EventAttending
    {
        public long Id { get; set; }

        public long EventId { get; set; }

        public long ContactId { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public AttendingType Type { get; set; }

        public string Description { get; set; }
    }
}
