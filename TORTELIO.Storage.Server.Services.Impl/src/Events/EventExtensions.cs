/*
 * Expands a recurring event's detail into concrete occurrences and works out how an edit to a
 * recurring series splits it. GetEvents picks a daily, weekly, monthly or yearly generator by the
 * detail's Type. It then drops occurrences that fall inside any stored exception span and keeps
 * those that start at or after the request start or cross the request window. GetStartEndDate
 * merges an edit with the original event and fills time zone offsets from the request's zone
 * table. It then generates the original occurrences in the edited range and derives the new span,
 * counts and recurrence dates for the detail to store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using EventException = TORTELIO.Storage.Server.Dal.Events.EventException;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    public static class EventExtensions
    {
        /// <summary>
        /// Returns true only when the recurrence has both a start and an end date, its start falls
        /// on the same calendar day as the edit's start, and its end day is not after the edit's
        /// end day. An edit without an end date counts as reaching past any end. Only the Date
        /// parts are compared, so times of day do not matter: a recurrence from the 1st to the 10th
        /// matches an edit from the 1st to the 15th, but not one starting on the 2nd.
        /// </summary>
        public static bool IsSameInterval(this EventExceptionModel data, EventRecurring recurring)
        {
            // data.StartDate.Value is read once the recurrence has both dates and the end check
            // passes, so the edit must carry a start date in that case.
            if (recurring.EndDate.HasValue &&
                (!data.EndDate.HasValue || recurring.EndDate.Value.Date <= data.EndDate.Value.Date) &&
                recurring.StartDate.HasValue &&
                recurring.StartDate.Value.Date == data.StartDate.Value.Date)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Merges event with original event.
        /// It's to prevent loosing fields when updating/creating exceptions.
        /// Event recurrence won't be changed.
        /// </summary>
        /// <param name="data">New event data (changes)</param>
        /// <param name="user">Update user</param>
        /// <param name="original">Source (original) event</param>
        /// <returns>Event with merged data</returns>
        public static Event MergeOriginalEvent(this EventExceptionModel data, User user, Event original)
        {
            // The original recurrence is read before the merge so its Id, or the whole object, can
            // be carried onto the edited event.
            var rec = original.Details.Recurring;
            if (data.Event != null)
            {
                // The edit's payload is mapped with the updating user's Id into the event that is
                // returned; the steps below refill from the original what the edit left out.
                var ev = data.Event.MapEvent(user.Id);
                if (data.Event.Type != EventRecurringType.None)
                {
                    // A mapped recurring event without its own Id takes the EventId carried by the
                    // edit, so the result still refers to the stored event.
                    if (data.EventId > 0 && ev.Id == 0)
                    {
                        ev.Id = data.EventId;
                    }

                    // With no recurrence in the edit, the original recurrence object itself is
                    // reused. Otherwise the edit's recurrence keeps its own settings but takes the
                    // original's Id, so it refers to the same stored recurrence.
                    if (ev.Details.Recurring == null)
                    {
                        ev.Details.Recurring = rec;
                    }
                    else
                    {
                        ev.Details.Recurring.Id = rec.Id;
                    }
                }

                // When FastAny reports no participants in the edit, the original participant list
                // is carried over.
                if (!ev.Details.Participants.FastAny())
                {
                    ev.Details.Participants = original.Details.Participants;
                }

                // The Uid always comes from the original, whatever the edit supplied.
                ev.Details.Uid = original.Details.Uid;
                return ev;
            }

            // With no event payload, the original event is returned as it is, so callers go on
            // working with the original's own Details object.
            return original;
        }
        
        /// <summary>
        /// Sets the start and end offsets in minutes from the zone table. The start key is
        /// TimeZoneId, falling back to CalendarTimeZoneId; the end key is EndTimeZoneId with the
        /// same fallback. A key that is missing or absent from the table leaves that offset
        /// unchanged. For example, TimeZoneId null, CalendarTimeZoneId 7 and zone 7 at 180 minutes
        /// give StartTimeZoneOffset 180.
        /// </summary>
        public static void SetTimezoneOffset(this EventDetail original, Dictionary<int, Contracts.Entities.Calendar.CalendarTimeZone> requestTimezones)
        {
            var startZoneKey = original.TimeZoneId ?? original.CalendarTimeZoneId;
            if (startZoneKey.HasValue)
            {
                if (requestTimezones.ContainsKey(startZoneKey.Value))
                {
                    original.StartTimeZoneOffset = requestTimezones[startZoneKey.Value].UtcOffsetMinutes;
                }
            }

            var endZoneKey = original.EndTimeZoneId ?? original.CalendarTimeZoneId;
            if (endZoneKey.HasValue &&
                requestTimezones.ContainsKey(endZoneKey.Value))
            {
                original.EndTimeZoneOffset = requestTimezones[endZoneKey.Value].UtcOffsetMinutes;
            }
        }

        /// <summary>
        /// Applies the same key choice and fallback as the EventDetail overload to an
        /// EventDataModel.
        /// </summary>
        public static void SetTimezoneOffset(this EventDataModel original, Dictionary<int, Contracts.Entities.Calendar.CalendarTimeZone> requestTimezones)
        {
            var startZoneKey = original.TimeZoneId ?? original.CalendarTimeZoneId;
            if (startZoneKey.HasValue)
            {
                if (requestTimezones.ContainsKey(startZoneKey.Value))
                {
                    original.StartTimeZoneOffset = requestTimezones[startZoneKey.Value].UtcOffsetMinutes;
                }
            }

            var endZoneKey = original.EndTimeZoneId ?? original.CalendarTimeZoneId;
            if (endZoneKey.HasValue &&
                requestTimezones.ContainsKey(endZoneKey.Value))
            {
                original.EndTimeZoneOffset = requestTimezones[endZoneKey.Value].UtcOffsetMinutes;
            }
        }

        /// <summary>
        /// Returns null when the original series has no occurrence in the searched range. Otherwise
        /// it shifts the first and last found occurrences by the gap between the first one and
        /// ToDate and returns that span with the occurrences. It also returns the detail to store
        /// for the edit and flags saying whether a separate exception detail is needed and whether
        /// it is bounded.
        /// </summary>
        public static ResponseDateInterval GetStartEndDate(this EventExceptionModel data, Event original, User user, Dictionary<int, Contracts.Entities.Calendar.CalendarTimeZone> requestTimezones)
        {
            var detail = original.Details;
            // The merge runs before the offsets are set, so the original and the edited detail
            // both get offsets from the same table. When the edit has no event payload, both
            // variables hold the same detail object, and later changes to one show in the other.
            var updatedDetail = data.MergeOriginalEvent(user, original).Details;
            detail.SetTimezoneOffset(requestTimezones);
            updatedDetail.SetTimezoneOffset(requestTimezones);
            
            var rec = original.Details.Recurring;
            // A series counts as bounded when it has either an end date or a fixed number of
            // occurrences.
            bool hasEndDate = rec.EndDate.HasValue || rec.Count.HasValue;
            // An edit without an end date is searched up to one hundred years after the current
            // UTC time.
            var req = new GetEventRequest
            {
                StartDate = data.StartDate,
                EndDate = data.EndDate ?? DateTime.UtcNow.AddYears(100)
            };
            
            // A separate exception is needed only when the edit does not cover the same days as
            // the series. A Single edit never adds one and searches from the series start, so
            // occurrences are found from the first one of the series.
            var addException = !data.IsSameInterval(rec);
            if (data.Type == EventExceptionType.Single)
            {
                addException = false;
                if (original?.Details?.Recurring?.StartDate != null)
                {
                    req.StartDate = original.Details.Recurring.StartDate;
                }
            }
            
            var toDate = data.ToDate;
            // Sorting by Date makes index 0 the earliest occurrence and the last item the latest.
            var result = req.GetEvents(detail)
                .OrderBy(x => x.Date)
                .ToList();

            var count = result.Count;
            if (count > 0)
            {
                var startDate = result[0].Date;
                var endDate = startDate;
                // diff is how far the edit moves the series: ToDate minus the earliest occurrence.
                // It is nullable and its Value is read, so ToDate must be set. If the first
                // occurrence is 10:00 on the 5th and ToDate is 12:00 on the 5th, diff is two hours
                // and the new start is 12:00.
                var diff = toDate - startDate;
                startDate = startDate.AddTicks(diff.Value.Ticks);
                // Both branches end at the latest occurrence shifted by diff plus one duration;
                // with one occurrence that is the first one. Occurrences at 10:00 on the 5th, 6th
                // and 7th, a two-hour diff and 3600 seconds of duration give a span from 12:00 on
                // the 5th to 13:00 on the 7th.
                if (count == 1)
                {
                    endDate = endDate.AddTicks(diff.Value.Ticks);
                    endDate = endDate.AddSeconds(detail.DurationInSeconds);
                }
                else
                {
                    endDate = result.LastOrDefault().Date;
                    endDate = endDate.AddTicks(diff.Value.Ticks);
                    endDate = endDate.AddSeconds(detail.DurationInSeconds);
                }

                var returnValue = new ResponseDateInterval
                {
                    EndDate = endDate,
                    StartDate = startDate,
                    Diff = diff,
                    IntervalCount = count,
                    Events = result,
                    ExceptionDetails = updatedDetail,
                    HasEndDate = hasEndDate,
                    AddException = addException
                };
                
                // если уже нашли столько элементов, сколько указано в рекуренте, то исключение не добавляем
                if (detail.Recurring.Count == returnValue.IntervalCount)
                {
                    returnValue.AddException = false;  
                }
                
                // A new exception detail is a clone of the edited detail. Its ParentId points at
                // the edited detail's parent, or at the edited detail itself when it has none, and
                // the exception is always treated as bounded.
                if (returnValue.AddException)
                {
                    var clone = updatedDetail.Clone();
                    clone.ParentId = updatedDetail.ParentId ?? updatedDetail.Id;
                    returnValue.HasEndDate = true;
                    returnValue.ExceptionDetails = clone;
                }

                // From here the recurrence of the detail to be stored is rewritten in place. When
                // no clone was made, this is the edited detail's recurrence, which may be the
                // original's own object after the merge.
                var recurring = returnValue.ExceptionDetails.Recurring;
                if (returnValue.ExceptionDetails.Type != EventRecurringType.None)
                {
                    if (returnValue.AddException)
                    {
                        // The original series keeps only the occurrences not moved into the
                        // exception, so a Count of 10 with 4 found occurrences drops to 6. This
                        // step is skipped when only one occurrence was found.
                        if (detail.Recurring.Count.HasValue && returnValue.IntervalCount > 1)
                        {
                            detail.Recurring.Count = detail.Recurring.Count.Value - returnValue.IntervalCount;
                        }
                    }

                    // The stored recurrence gets the number of found occurrences as its Count when
                    // the series is count-bounded or exactly one occurrence was found.
                    if (rec.Count.HasValue || returnValue.IntervalCount == 1)
                    {
                        recurring.Count = returnValue.IntervalCount;
                    }

                    // The stored recurrence starts at the shifted first occurrence.
                    startDate = returnValue.StartDate;
                    recurring.StartDate = startDate;
                    
                    // A bounded recurrence ends one more duration after the span end, which
                    // already includes one duration. A span ending at 13:00 with 3600 seconds ends
                    // at 14:00. If the end still does not lie after the start, it becomes start
                    // plus one duration.
                    if (returnValue.HasEndDate)
                    {
                        recurring.EndDate = returnValue.EndDate.Value.AddSeconds(returnValue.ExceptionDetails.DurationInSeconds);
                        if (recurring.EndDate <= recurring.StartDate)
                        {
                            recurring.EndDate = recurring.StartDate.Value.AddSeconds(returnValue.ExceptionDetails.DurationInSeconds);
                        }
                    }

                    // When the series has an end date on or before the edit's end day, or the edit
                    // is open-ended, the recurrence end set above is replaced. The new end is the
                    // edit's start day at the original recurrence's hour, minute and second. An
                    // edit starting on the 5th with a 09:30:00 recurrence time ends the recurrence
                    // at 09:30 on the 5th.
                    if (rec.EndDate != null && (data.EndDate == null || rec.EndDate?.Date <= data.EndDate?.Date))
                    {
                        recurring.EndDate = data.StartDate.Value.Date;
                        recurring.EndDate = recurring.EndDate.Value.AddHours(detail.Recurring.Hours);
                        recurring.EndDate = recurring.EndDate.Value.AddMinutes(detail.Recurring.Minutes);
                        recurring.EndDate = recurring.EndDate.Value.AddSeconds(detail.Recurring.Seconds);
                    }
                }
                
                return returnValue;
            }

            return null;
        }

        public static List<Event> GetEvents(this DateIntervalBase request, EventDetail item)
        {
            // Starts empty, so a type without a generator, such as None, still yields a list for
            // the filters below.
            var result = new List<Event>(0);
            switch (item.Type)
            {
                case EventRecurringType.Daily:
                    result = request.GetDaily(item);
                    break;
                case EventRecurringType.Weekly:
                    result = request.GetEachWeek(item);
                    break;
                case EventRecurringType.Monthly:
                    result = request.GetEachMonth(item);
                    break;
                case EventRecurringType.Yearly:
                    result = request.GetEachYear(item);
                    break;
            }

            // Each exception removes the occurrences whose Date lies in its span, inclusive at
            // both ends; a span without bounds removes every occurrence.
            if (item.Exceptions.FastAny())
            {
                foreach (var eventException in item.Exceptions)
                {
                    result = result
                        .Where(x => !IsInInterval(x.Date, eventException.StartDate, eventException.EndDate))
                        .ToList();
                }
            }

            // With a request start, an occurrence that starts at or after it is kept. An earlier
            // one is kept only when its span from Date to Date plus the duration passes
            // DateTimeExtensions.IsIntersectIntervalDates against the request window. Without a
            // request start, no occurrence is dropped here.
            if (request.StartDate.HasValue)
            {
                var startDate = request.StartDate.Value;
                result = result
                    .Where(x =>
                    {
                        var sd = x.Date;
                        var ed = x.Date.AddSeconds(x.Details.DurationInSeconds);
                        if (sd >= startDate)
                        {
                            return true;
                        }
                        return DateTimeExtensions.IsIntersectIntervalDates(sd, ed, startDate, request.EndDate);
                    })
                    .ToList();
            }
            
            return result;
        }

        /// <summary>
        /// Both bounds are inclusive, and a null bound is open, so with both null every date
        /// matches. 10:00 lies in 10:00–12:00, and also in a range starting at 09:00 with no end.
        /// </summary>
        public static bool IsInInterval(DateTime date, DateTime? startDate, DateTime? endDate)
        {
            if ((startDate == null || date >= startDate) && (endDate == null || date <= endDate))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the recurrence's own start and end against the window case by case, and the first
        /// matching case decides. A recurrence with a start but no end matches, as does one with
        /// neither date. One with only an end never matches. With both set, it matches when its
        /// start or end falls in the half-open window [startDate, endDate). It does not match when
        /// it ends before the window start. Otherwise it matches when it spans past endDate or lies
        /// inside the window.
        /// </summary>
        public static bool IsInInterval(this EventDetail item, DateTime? startDate, DateTime? endDate)
        {
            var rec = item.Recurring;
            
            //существует событие, которое должно работать до t2
            if (rec.StartDate != null && rec.EndDate == null)
            {
                return true;
            }

            //событие работает в период от t1 и до t2 
            if (rec.StartDate != null && rec.EndDate != null &&
                ((rec.StartDate >= startDate && rec.StartDate < endDate) ||
                 (rec.EndDate >= startDate && rec.EndDate < endDate)))
            {
                return true;
            }

            //event ends before the startDate
            if (rec.StartDate != null && rec.StartDate <= startDate.Value &&
                rec.EndDate != null && rec.EndDate < startDate.Value)
            {
                return false;
            }

            if (rec.StartDate == null && rec.EndDate == null)
            {
                return true;
            }

            //event starts before the endDate
            if (rec.StartDate != null && rec.StartDate <= endDate.Value &&
                rec.EndDate != null && rec.EndDate > endDate.Value)
            {
                return true;
            }

            //Начало события должно попасть в запрошенный интервал 
            if (rec.StartDate != null && rec.StartDate > startDate.Value && rec.EndDate != null &&
                rec.EndDate <= endDate.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An exception with neither date never matches. Otherwise it matches when its start or its
        /// end falls in the half-open window [startDate, endDate), when it starts on or before
        /// endDate and ends after it, or when it starts after startDate and ends on or before
        /// endDate. The later checks read endDate.Value and startDate.Value, so the window needs
        /// both bounds once the earlier checks fail.
        /// </summary>
        public static bool IsInInterval(this EventException item, DateTime? startDate, DateTime? endDate)
        {
            var ex = item;
            if (ex.StartDate == null && ex.EndDate == null)
            {
                return false;
            }

            //событие работает в период от t1 и до t2 
            if (ex.StartDate != null && ex.EndDate != null &&
                (ex.StartDate >= startDate && ex.StartDate < endDate) ||
                (ex.StartDate >= startDate && ex.StartDate < endDate))
            {
                return true;
            }

            //начало между
            if (ex.StartDate != null && ex.StartDate >= startDate && ex.StartDate < endDate)
            {
                return true;
            }

            //конец между
            if (item.EndDate != null && item.EndDate >= startDate && item.EndDate < endDate)
            {
                return true;
            }

            //event starts before the endDate
            if (ex.StartDate != null && ex.StartDate <= endDate.Value)
            {
                if (ex.EndDate != null && ex.EndDate > endDate.Value)
                {
                    return true;
                }
            }

            //Начало события должно попасть в запрошенный интервал
            if (ex.StartDate != null && item.StartDate > startDate.Value)
            {
                if (ex.EndDate != null && ex.EndDate <= endDate.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an empty list when Validate rejects the detail; otherwise GetEachYearNew builds
        /// the list and validates again.
        /// </summary>
        public static List<Event> GetEachYear(this DateIntervalBase request, EventDetail item)
        {
            var result = new List<Event>();
            
            (bool isValid, string errorMessage) = item.Validate();
            if (!isValid)
            {   
                return result;
            }

            return GetEachYearNew(request, item);
        }
        
        /// <summary>
        /// Steps from the recurrence start by Interval years, default 1, for at most Count steps.
        /// It stops at the first date past the request end and keeps dates inside the inclusive
        /// request window. Count limits steps from the series start, not kept dates: interval 2 and
        /// count 3 give years 0, 2 and 4 after the start, and a window beginning in year 1 keeps
        /// only years 2 and 4.
        /// </summary>
        public static List<Event> GetEachYearNew(this DateIntervalBase request, EventDetail item)
        {
            var result = new List<Event>();
            
            (bool isValid, string errorMessage) = item.Validate();
            if (!isValid)
            {   
                return result;
            }
            
            var events = new List<Event>();
            // Missing request bounds become DateTime.MinValue and DateTime.MaxValue, so the window
            // is open on that side.
            var startDate = request.StartDate ?? DateTime.MinValue;
            var endDate = request.EndDate ?? DateTime.MaxValue;
            var rec = item.Recurring;
            var count = rec.Count ?? int.MaxValue;
            var interval = rec.Interval ?? 1;
            var recStartDate = rec.StartDate.Value;
            // The recurrence end, or one hundred years after the start when there is none, is used
            // only for this early overlap test; the loop below stops by Count or the request end.
            var recEndDate = rec.EndDate ?? recStartDate.AddYears(100);
            if (!DateTimeExtensions.IsIntersectIntervalDates(recStartDate, recEndDate, startDate, endDate))
            {
                return result;
            }
            
            for (int i = 0; i < count; i++)
            {
                var newDate = recStartDate.AddYears(i * interval);
                if (newDate > endDate)
                {
                    break;
                }
                
                if (startDate <= newDate && newDate <= endDate)
                {
                    var ev = new Event
                    {
                        Details = item,
                        Date = newDate,
                        Id = item.Id
                    };
                    result.Add(ev);
                }
            }

            return result;
        }

        /// <summary>
        /// All-day details keep the date unchanged; other details move forward by the start zone
        /// offset in minutes, so an offset of 180 turns 00:00 into 03:00.
        /// </summary>
        private static DateTime SetCurrentDate(EventDetail item, DateTime currentDate)
        {
            if (item.IsAllDay == true)
            {
                return currentDate;
            }

            if (item.StartTimeZoneOffset != 0)
            {
                currentDate = currentDate.AddMinutes(item.StartTimeZoneOffset);
            }

            return currentDate;
        }

        /// <summary>
        /// Generates monthly occurrences in one of two modes. When DayOfWeek is set, each month
        /// stepped by Interval from the start's month is scanned by SearchWeekDays for the
        /// DayNumber-th matching weekday, counted from the month's end when DayNumber is negative.
        /// Otherwise dates are placed on DayNumber, clamped to the month length or counted back
        /// from the end, and stepped by Interval months while before the window end. GetStartDate
        /// and GetEndDateTime clamp the window to the recurrence dates, and Count caps the
        /// occurrences emitted.
        /// </summary>
        public static List<Event> GetEachMonth(this DateIntervalBase request, EventDetail item)
        {
            var result = new List<Event>();
            
            (bool isValid, string errorMessage) = item.Validate();
            if (!isValid)
            {                
                return result;
            }
            
            var rec = item.Recurring;
            
            var currentDate = rec.StartDate.Value;
            var dayNumber = item.Recurring.DayNumber;
            var startDate = GetStartDate(request, item);
            var endDate = GetEndDateTime(request, item);
            var maxCount = int.MaxValue;
            if (rec.Count != null)
            {
                maxCount = rec.Count.Value;
            }
            
            var count = 0;
            var interval = rec.Interval ?? 1;
            // A positive DayNumber different from the start's day moves the first date within the
            // start month, clamped to the month's length: day 31 in a 30-day month becomes the
            // 30th. The date is rebuilt with Utc kind and keeps the time of day.
            if (dayNumber != null && dayNumber > 0 && dayNumber != currentDate.Day)
            {
                var maxDayCount = DateTime.DaysInMonth(currentDate.Year, currentDate.Month);
                var day = dayNumber.Value;
                if (day > maxDayCount)
                {
                    day = maxDayCount;
                }
                
                currentDate = new DateTime(currentDate.Year, currentDate.Month, day, currentDate.Hour, currentDate.Minute, currentDate.Second, DateTimeKind.Utc);
            }
            
            // In weekday mode DayNumber is the rank of the weekday within the month. A negative
            // rank is made positive, and the scan direction flips to run backwards from the
            // month's last day.
            if (item.Recurring.DayOfWeek != null)
            {
                var dayOfWeek = item.Recurring.DayNumber;
                var incr = 1;
                if (item.Recurring.DayNumber < 0)
                {
                    incr = -1;
                    dayOfWeek = dayOfWeek * -1;
                }
                var daysOfWeek = item.Recurring.DayOfWeek.Value;
                var startMonth = new DateTime(currentDate.Year, currentDate.Month, 1, 0, 0, 0, DateTimeKind.Utc);

                // For ranks counted from the end, the end moves to the first day of the following
                // month, so an end on the 10th lets that whole month be scanned backwards.
                if (item.Recurring.DayNumber < 0)
                {
                    endDate = endDate.AddMonths(1);
                    endDate = new DateTime(endDate.Year, endDate.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                }

                // dayNumber2 carries the running weekday rank in and out of SearchWeekDays, which
                // resets it to zero at the start of each month.
                var dayNumber2 = 0;
                // Each pass resets currentDate to the month's first day, checks Count before
                // scanning, then steps Interval months.
                while (startMonth <= endDate)
                {
                    if (count >= maxCount)
                    {
                        break;
                    }

                    currentDate = startMonth;
                    SearchWeekDays(
                        item,
                        result,
                        endDate,
                        startDate,
                        dayOfWeek,
                        incr,
                        daysOfWeek,
                        startMonth,
                        maxCount,
                        ref count,
                        ref currentDate,
                        ref dayNumber2);
                    startMonth = startMonth.AddMonths(interval);
                }

                return result;
            }

            // Day-of-month mode runs while the date is before the window end, and Count is checked
            // at the top of each pass.
            while (currentDate < endDate)
            {
                if (count >= maxCount)
                {
                    break;
                }
                int maxDate = DateTime.DaysInMonth(currentDate.Year, currentDate.Month);
                // A negative DayNumber counts back from the month's end: -1 gives the last day and
                // -2 the day before it, so a 30-day month gives the 30th and the 29th.
                if (dayNumber != null && dayNumber < 0)
                {
                    int newDay = maxDate + dayNumber.Value + 1;
                    currentDate = new DateTime(currentDate.Year, currentDate.Month, newDay, currentDate.Hour, currentDate.Minute, currentDate.Second, DateTimeKind.Utc);
                }

                // Dates before the window start are skipped by stepping Interval months and
                // re-applying a positive DayNumber clamped to the new month. Day 31 lands on the
                // 28th or 29th in February and returns to the 31st in March.
                if (currentDate < startDate)
                {
                    currentDate = currentDate.AddMonths(interval);
                    if (dayNumber != null && dayNumber > 0 && currentDate.Day != dayNumber)
                    {
                        var maxDay = DateTime.DaysInMonth(currentDate.Year, currentDate.Month);
                        currentDate = new DateTime(currentDate.Year, currentDate.Month, Math.Min(dayNumber.Value, maxDay), currentDate.Hour, currentDate.Minute, currentDate.Second, DateTimeKind.Utc);
                    }
                }
                else
                {
                    // Dates for a negative DayNumber were already placed on their day above, so
                    // each one that reaches the window is emitted.
                    if (dayNumber != null && dayNumber < 0)
                    {
                        count = count + 1;
                        var ev = GetRecurringEvent(item, currentDate);
                        result.Add(ev);
                    }
                    else
                    {
                        // When the day differs from DayNumber and the month is long enough to hold
                        // DayNumber, the month is passed over without counting an occurrence.
                        if (currentDate.Day != dayNumber && !(maxDate < dayNumber))
                        {
                            currentDate = currentDate.AddMonths(interval);
                            continue;
                        }

                        count = count + 1;
                        var ev = GetRecurringEvent(item, currentDate);
                        result.Add(ev);
                    }

                    // After each occurrence the date moves Interval months. When the month just
                    // used was too short for DayNumber, the missing days are added back: DayNumber
                    // 31 emitted on 30 April moves to 30 May and then one day on to 31 May. From
                    // 28 February it moves to 28 March, then 3 days on to the 31st.
                    currentDate = currentDate.AddMonths(interval);
                    if (maxDate < dayNumber)
                    {
                        var d = dayNumber.Value - maxDate;
                        maxDate = DateTime.DaysInMonth(currentDate.Year, currentDate.Month);
                        if (maxDate < dayNumber)
                        {
                            d = dayNumber.Value - maxDate;
                        }

                        currentDate = currentDate.AddDays(d);
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Scans up to one month's worth of days from currentDate, forward a day at a time or
        /// backward from the month's last day. It emits an occurrence at the day-th date whose
        /// weekday is in daysOfWeek; day 2 with Tuesday selected, scanning forward, gives the
        /// second Tuesday. The scan stops once the date reaches endDate while also lying after
        /// startDate, and nothing is emitted when Count is already reached. count, currentDate and
        /// dayNumber are ref parameters, so the caller sees the new total and the last date
        /// scanned.
        /// </summary>
        private static void SearchWeekDays(EventDetail item, List<Event> result, DateTime endDate, 
            DateTime startDate, int? day, int currentIncreement, DaysOfWeek daysOfWeek, DateTime startMonth, int maxCount,
            ref int count, ref DateTime currentDate, ref int dayNumber)
        {
            var maxDate = DateTime.DaysInMonth(startMonth.Year, startMonth.Month);
            if (currentIncreement < 0)
            {
                // A backward scan moves from the month's first day to its last, so a 31-day month
                // adds 30 days.
                currentDate = currentDate.AddDays(maxDate - 1);
            }
            dayNumber = 0;
            for (int i = 0; i < maxDate; i++)
            {
                if (currentDate >= endDate && startDate < currentDate)
                {
                    break;
                }

                if (currentDate.DayOfWeek.Is(daysOfWeek))
                {
                    // The running count of matching weekdays starts at zero for each month
                    // and is returned through the ref parameter.
                    dayNumber = dayNumber + 1;
                    if (day == dayNumber)
                    {
                        if (count >= maxCount)
                        {
                            break;
                        }

                        count = count + 1;
                        Event ev = GetRecurringEvent(item, currentDate);
                        result.Add(ev);
                        // The rank is cleared and the scan ends after the one match, so each month
                        // yields at most one occurrence.
                        dayNumber = 0;
                        break;
                    }
                }

                currentDate = currentDate.AddDays(currentIncreement);
            }
        }

        /// <summary>
        /// Builds an occurrence on the given day at the recurrence's hour, minute and second,
        /// dropping the incoming time of day. For timed details a nonzero start offset is
        /// subtracted, so 09:00 with an offset of 180 becomes 06:00. When HasSummerOffser is set
        /// and IsSummerTime is true for the result, one more hour is added.
        /// </summary>
        private static Event GetRecurringEvent(EventDetail item, DateTime currentDate)
        {
            var date = currentDate.Date.AddHours(item.Recurring.Hours);            
            date = date.AddMinutes(item.Recurring.Minutes);
            date = date.AddSeconds(item.Recurring.Seconds);
            if (item.StartTimeZoneOffset != 0 && item.IsAllDay != true)
            {
                date = date.AddMinutes(-item.StartTimeZoneOffset);
            }
            if (item.HasSummerOffser && date.IsSummerTime())
            {
                date = date.AddMinutes(60);
            }
            
            return new Event
            {
                Details = item,
                Id = item.Id,
                Date = date
            };
        }

        /// <summary>
        /// Walks weeks from the Monday on or before the recurrence start, shifted by the start
        /// offset for timed details. The seven days of each week are checked against the DayOfWeek
        /// flags. Days before the window start or at or after its end are skipped, and matching
        /// days become occurrences until Count is reached. The walk moves Interval weeks at a time,
        /// so with interval 2 every other week is examined.
        /// </summary>
        public static List<Event> GetEachWeek(this DateIntervalBase request, EventDetail item)
        {
            var result = new List<Event>();
            
            (bool isValid, string errorMessage) = item.Validate();
            if (!isValid)
            {
                return result;
            }

            var rec = item.Recurring;
            var startDate = GetStartDate(request, item);
            var endDate = GetEndDateTime(request, item);
            var currentDate = rec.StartDate.Value;
            var maxCount = int.MaxValue;
            if (rec.Count != null)
            {
                maxCount = rec.Count.Value;
            }

            var interval = rec.Interval ?? 1;
            var count = 0;
            // The Monday base keeps the week's time of day. Earlier days of the start week are
            // checked against the window start, which GetStartDate keeps at or after the
            // recurrence start.
            currentDate = SetStartWeekDay(currentDate); 
            currentDate = SetCurrentDate(item, currentDate);

            var weekOfDays = rec.DayOfWeek.Value;
            //Get events in interval startDate and endDate
            while (currentDate < endDate)
            {
                for (int day = 0; day < 7; day++)
                {
                    var newDate = currentDate.AddDays(day);
                    if (newDate >= endDate)
                    {
                        break;
                    }
                    
                    if (newDate < startDate || newDate >= endDate)
                    {
                        continue;
                    }
                    
                    if (newDate.DayOfWeek.Is(weekOfDays))
                    {
                        // Reaching Count ends only the current week; later weeks are still walked
                        // but add nothing, because count stays at the cap.
                        if (count >= maxCount)
                        {
                            break;
                        }
                        var ev = GetRecurringEvent(item, newDate);
                        result.Add(ev);
                        count = count + 1;
                    }
                }

                currentDate = currentDate.AddDays(interval * 7);
            }

            return result;
        }

        /// <summary>
        /// The window end is the request end, or the recurrence end when the request has none, and
        /// it is never later than the recurrence end. Value is read at the end, so at least one of
        /// the two must be set.
        /// </summary>
        private static DateTime GetEndDateTime(DateIntervalBase request, EventDetail detail)
        {
            var rec = detail.Recurring;
            DateTime? endDate = request.EndDate ?? rec.EndDate;
            if (rec.EndDate != null)
            {
                if (endDate > rec.EndDate)
                {
                    endDate = rec.EndDate.Value;
                }
            }
            return endDate.Value;
        }

        /// <summary>
        /// The window start is the request start, or the recurrence start when the request has
        /// none, raised to the recurrence start when earlier. The recurrence start must be set,
        /// since its Value is read.
        /// </summary>
        private static DateTime GetStartDate(DateIntervalBase request, EventDetail detail, bool hasExceptions = false)
        {
            var rec = detail.Recurring;
            DateTime? startDate = request.StartDate ?? rec.StartDate;
            if (startDate < rec.StartDate.Value)
            {
                startDate = rec.StartDate.Value;
            }

            return startDate.Value;
        }

        /// <summary>
        /// Moves Tuesday through Sunday back 1 to 6 days to the Monday of the same week and keeps
        /// the time of day; Monday is returned unchanged.
        /// </summary>
        private static DateTime SetStartWeekDay(DateTime currentDate)
        {
            switch (currentDate.DayOfWeek)
            {
                case DayOfWeek.Tuesday:
                    currentDate = currentDate.AddDays(-1);
                    break;
                case DayOfWeek.Wednesday:
                    currentDate = currentDate.AddDays(-2);
                    break;
                case DayOfWeek.Thursday:
                    currentDate = currentDate.AddDays(-3);
                    break;
                case DayOfWeek.Friday:
                    currentDate = currentDate.AddDays(-4);
                    break;
                case DayOfWeek.Saturday:
                    currentDate = currentDate.AddDays(-5);
                    break;
                case DayOfWeek.Sunday:
                    currentDate = currentDate.AddDays(-6);
                    break;
            }

            return currentDate;
        }

        /// <summary>
        /// Returns an empty list when Validate rejects the detail; otherwise the daily expansion
        /// fills that same list.
        /// </summary>
        public static List<Event> GetDaily(this DateIntervalBase request, EventDetail item)
        {
            var result = new List<Event>();
            
            (bool isValid, string errorMessage) = item.Validate();
            if (!isValid)
            {                
                return result;
            }
            return GetDailyNew(request, item, result);
        }

        
        /// <summary>
        /// Uses the same stepping as GetEachYearNew but by Interval days. Dates come from the
        /// recurrence start, at most Count of them counted from the start, and the walk stops past
        /// the request end, keeping dates in the inclusive window. They are appended to the list
        /// passed in. Interval 3 and a window beginning on day 5 at the same time of day yield days
        /// 6, 9, 12 and so on.
        /// </summary>
        private static List<Event> GetDailyNew(DateIntervalBase request, EventDetail item, List<Event> result)
        {
            var events = new List<Event>();
            var startDate = request.StartDate ?? DateTime.MinValue;
            var endDate = request.EndDate ?? DateTime.MaxValue;
            var rec = item.Recurring;
            var count = rec.Count ?? int.MaxValue;
            var interval = rec.Interval ?? 1;
            var recStartDate = rec.StartDate.Value;
            var recEndDate = rec.EndDate ?? recStartDate.AddYears(100);
            if (!DateTimeExtensions.IsIntersectIntervalDates(recStartDate, recEndDate, startDate, endDate))
            {
                return result;
            }
            
            for (int i = 0; i < count; i++)
            {
                var newDate = recStartDate.AddDays(i * interval);
                if (newDate > endDate)
                {
                    break;
                }

                if (startDate <= newDate && newDate <= endDate)
                {
                    var ev = new Event
                    {
                        Details = item,
                        Date = newDate,
                        Id = item.Id
                    };
                    result.Add(ev);
                }
            }

            return result;
        }

        private static bool IsInInterval(EventRecurring recurring, int count)
        {
            if (recurring.Interval == null || recurring.Interval == 0)
            {
                return true;
            }

            var interval = recurring.Interval.Value;
            if (count >= interval && count % interval == 0)
            {
                return true;
            }

            return false;
        }
    }
}
