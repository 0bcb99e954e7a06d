/*
 * Data holder tying a recurring source id (FromRecurringId) to an optional start and end date, an
 * EventStatus, and an optional EventDetail referenced by DetailId.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Events.Entities;
namespace TORTELIO.Storage.Server.Dal.Events
{
    public sealed class EventException
    {
        public long Id { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public long OwnerId { get; set; }
        public long? DetailId { get; set; }
        public long FromRecurringId { get; set; }
        public EventStatus Status { get; set; }

        public EventDetail Detail { get; set; }
    }
}
