/*
 * Holds the request and response shapes for event queries, busy checks and event saves, plus an
 * equality comparer for short free/busy events. The comparer treats two events as equal when they
 * are the same reference, or when both are non-null, share a runtime type and match in Id,
 * StartDate and EndDate. It hashes by Id alone, so hash-based collections such as HashSet or
 * Distinct can use it to drop duplicate busy entries.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    public sealed class GetEventRequest : DateIntervalBase
    {
        public User User { get; set; }

        public long? EventId { get; set; }

        public System.Collections.Generic.List<long> CalendarIds { get; set; }

        public string Query { get; set; }

        public Contracts.Events.EventIntervalType? IntervalType { get; set; }

        public long? Interval { get; set; }

        /// <summary>
        /// Offset starts at 0 and Count is nullable, so a request with neither set carries no
        /// paging limit of its own.
        /// </summary>
        public int Offset { get; set; } = 0;

        public int? Count { get; set; }

        public Contracts.SortMode Order { get; set; }
    }

    public sealed class IsBusyRequest
    {
        public System.Collections.Generic.List<long> ContactIds { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public User User { get; set; }
    }

    public sealed class IsBusyResponseItem
    {
        public long ContactId { get; set; }

        public bool IsBusy { get; set; }

        public System.Collections.Generic.List<FreeBusyShortEvent> Items { get; set; }
    }

    public sealed class FreeBusyShortEventComaprator : System.Collections.Generic.IEqualityComparer<FreeBusyShortEvent>
    {
        public bool Equals(Dal.Events.FreeBusyShortEvent firstEvent, Dal.Events.FreeBusyShortEvent secondEvent)
        {
            if (ReferenceEquals(firstEvent, secondEvent))
                return true;

            // Проверка, что один объект не равен значению null
            if (firstEvent is null)
                return false;

            if (secondEvent is null)
                return false;

            // The runtime-type check keeps an instance of a derived type from ever equalling a
            // base-type instance, even when Id and dates match.
            if (firstEvent.GetType() != secondEvent.GetType())
                return false;

            return firstEvent.Id == secondEvent.Id
                && firstEvent.StartDate == secondEvent.StartDate
                && firstEvent.EndDate == secondEvent.EndDate;
        }

        /// <summary>
        /// Hashing only Id stays consistent with Equals, because equal events always share an Id.
        /// For example, Id 7 from 9:00 to 10:00 and Id 7 from 11:00 to 12:00 hash alike but compare
        /// unequal. The argument must not be null.
        /// </summary>
        public int GetHashCode(Dal.Events.FreeBusyShortEvent obj) => obj.Id.GetHashCode();
    }

    public sealed class SaveEventRequest
    {
        public Contracts.Events.Event Event { get; set; }

        public User User { get; set; }

        public EventSaveType SaveType { get; set; }

        public bool IsExternal { get; set; }
    }
}
