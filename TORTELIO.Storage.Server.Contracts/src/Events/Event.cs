/*
 * One dated occurrence of an event, with its own status and modification time, whose shared
 * definition lives in Details.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Events
{
    public sealed class Event
    {
        public long Id { get; set; }

        public long SingleId { get; set; }

        public DateTime Date { get; set; }

        public DateTime LastModificationDate { get; set; }

        public EventStatus Status { get; set; }

        public EventDetail Details { get; set; }

        public Tuple<bool, string> Validate()
        {
            // Only a one-time event needs its own Date; for recurring types an unset MinValue Date
            // passes.
            if (Details.Type == EventRecurringType.OneTime && Date == DateTime.MinValue)
            {
                return Tuple.Create(false, "Date can not be empty");
            }

            return Tuple.Create(true, "");
        }

        public override string ToString()
        {
            return $"{this.Date} {this.Details?.Name} {this.Id}";
        }
    }
}
