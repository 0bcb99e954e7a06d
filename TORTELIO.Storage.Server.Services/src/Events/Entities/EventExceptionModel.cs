using System;
using TORTELIO.Storage.Server.Dal.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    /// <summary>
    /// A change to some occurrences of the repeating event EventId, between StartDate and EndDate;
    /// ToDate is where the changed occurrences move to.
    /// </summary>
    public class EventExceptionModel
    {
        public long EventId { get; set; }

        public EventDataModel Event { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? ToDate { get; set; }

        public EventSaveType SaveType { get; set; }

        public EventExceptionType Type { get; set; }

        public EventStatus Status { get; set; }
    }
}
