/*
 * Identifies an event by id, calendar id and Uid, with its last modification date.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Events
{
    public sealed class EventDeleted
    {
        public long Id { get; set; }

        public long CalendarId { get; set; }

        public string Uid { get; set; }

        public DateTime LastModificationDate { get; set; }
    }
}
