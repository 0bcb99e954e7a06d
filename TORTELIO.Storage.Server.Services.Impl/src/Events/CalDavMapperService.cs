/*
 * Builds a save request from an event received over CalDAV. It looks up the owner's stored event
 * id for the event's UID, copies times, text and attendees into the event details, and translates
 * any recurrence rule into the event's repetition fields. The request is marked external and
 * applies to every occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalDav.Server.Contracts.Components;
using CalDav.Server.Contracts.Enums;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// Turns an event a CalDAV client sends into a save request of the calendar's owner: the one
    /// with the same UID becomes an update, the rule becomes the event's repetition and the
    /// attendees become participants by e-mail.
    /// </summary>
    public sealed class CalDavMapperService : ICalDavMapperService
    {
        /// <summary>
        /// Maps iCalendar two-letter weekday codes to flag values. It is used both for BYDAY
        /// entries and to derive a weekly event's day from its start date.
        /// </summary>
        private static readonly Dictionary<string, DaysOfWeek> Days = new Dictionary<string, DaysOfWeek>
        {
            { "MO", DaysOfWeek.Monday }, { "TU", DaysOfWeek.Tuesday }, { "WE", DaysOfWeek.Wednesday }, { "TH", DaysOfWeek.Thursday },
            { "FR", DaysOfWeek.Friday }, { "SA", DaysOfWeek.Saturday }, { "SU", DaysOfWeek.Sunday }
        };

        private readonly IEventRepository _eventRepository;

        public CalDavMapperService(IEventRepository eventRepository)
        {
            _eventRepository = eventRepository;
        }

        /// <summary>
        /// Returns null when the event has no start; otherwise it returns a request whose event and
        /// details share the id found for the UID.
        /// </summary>
        public SaveEventRequest MapEvent(EventDav dav, Calendar calendar, User user)
        {
            if (dav.Start == null)
                return null;

            var start = dav.Start.Value;
            // With no end, an all-day event lasts one day and any other event has zero length.
            var end = dav.End ?? (dav.IsAllDay ? start.AddDays(1) : start);
            // A given user's id takes precedence over the calendar owner's id, both as owner and
            // for the UID lookup.
            var ownerId = user?.Id ?? calendar.OwnerId;
            var id = _eventRepository.Get(dav.UID, ownerId);
            // Duration is end minus start in whole seconds. For example, 10:00 to 11:30 gives
            // 5400. Each attendee's first seven characters (the mailto: scheme) are dropped to get
            // the e-mail, and its CN parameter becomes the name.
            var details = new EventDetail
            {
                Id = id,
                Uid = dav.UID,
                Name = dav.Summary,
                Description = dav.Description,
                Address = dav.Location,
                CalendarId = calendar.Id,
                OwnerId = ownerId,
                DurationInSeconds = (long)(end - start).TotalSeconds,
                IsAllDay = dav.IsAllDay,
                Type = EventRecurringType.NonRecurring,
                Participants = new List<EventParticipant>(),
                ParticipantContacts = dav.Attendees.Select(x => new ShortContact
                {
                    Email = x.ToString().Substring("mailto:".Length),
                    Name = x.GetParameters()["CN"]
                }).ToList()
            };

            var rule = dav.RRule;
            if (rule != null)
            {
                // Any frequency other than daily, weekly or monthly is treated as yearly.
                details.Type = rule.Frequency switch
                {
                    Frequencies.Daily => EventRecurringType.Daily,
                    Frequencies.Weekly => EventRecurringType.Weekly,
                    Frequencies.Monthly => EventRecurringType.Monthly,
                    _ => EventRecurringType.Yearly
                };
                // Only entries that, after leading signs are trimmed, are exactly a weekday code
                // count. For example, ["MO","WE"] becomes Monday|Wednesday below.
                var days = (rule.ByDay ?? Array.Empty<string>()).Select(x => x.TrimStart('-', '+')).Where(Days.ContainsKey).Select(x => Days[x]).ToList();
                var weekNumber = (rule.ByDay ?? Array.Empty<string>()).Select(x => int.TryParse(x, out var n) ? n : (int?)null).FirstOrDefault(x => x != null);
                // Missing rule parts fall back to the start date. A yearly event starting on 14
                // March gets day 14 and month 3, and a weekly event with no days starting on a
                // Friday gets Friday.
                details.Recurring = new EventRecurring
                {
                    StartDate = start,
                    EndDate = rule.Until,
                    Interval = rule.Interval,
                    Count = rule.Count,
                    Hours = start.Hour,
                    Minutes = start.Minute,
                    Seconds = start.Second,
                    DayNumber = rule.ByMonthDay ?? (details.Type == EventRecurringType.Monthly || details.Type == EventRecurringType.Yearly ? start.Day : null),
                    MonthNumber = rule.ByMonth ?? (details.Type == EventRecurringType.Yearly ? start.Month : null),
                    WeekNumber = weekNumber,
                    DayOfWeek = days.Any() ? days.Aggregate((a, b) => a | b) : details.Type == EventRecurringType.Weekly ? Days[start.DayOfWeek.ToString().Substring(0, 2).ToUpperInvariant()] : null
                };
            }

            return new SaveEventRequest
            {
                Event = new Event { Id = id, Date = start, Details = details },
                User = user,
                SaveType = EventSaveType.All,
                IsExternal = true
            };
        }
    }
}
