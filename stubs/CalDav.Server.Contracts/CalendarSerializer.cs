// Stand-in for CalDav.Server.Contracts: reads and writes iCalendar text, handing on to Ical.Net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using CalDav.Server.Contracts.Components;
using CalDav.Server.Contracts.Enums;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using IcalAttendee = Ical.Net.DataTypes.Attendee;
using IcalCalendar = Ical.Net.Calendar;
using TimeZone = CalDav.Server.Contracts.Components.TimeZone;

namespace CalDav.Server.Contracts
{
    public class CalendarSerializer
    {
        /// <summary>
        /// Writes one VCALENDAR with the events of calendar as UTF-8. A time with no time zone is
        /// written as UTC (the stored times are UTC); all-day events get dates.
        /// </summary>
        public void Serialize(Stream stream, CalendarDav calendar)
        {
            var ical = new IcalCalendar();
            foreach (var item in calendar.Events)
            {
                ical.Events.Add(ToIcal(item));
            }

            // The VTIMEZONE of each zone the events name, where the zone is known (IANA or Windows id).
            foreach (var zone in calendar.Events.SelectMany(x => new[] { x.StartTimeZone, x.EndTimeZone }).Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                try
                {
                    ical.AddTimeZone(zone);
                }
                catch (Exception)
                {
                    // An unknown zone id is written as given, without a definition.
                }
            }

            var bytes = new UTF8Encoding(false).GetBytes(new Ical.Net.Serialization.CalendarSerializer().SerializeToString(ical));
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>T is CalendarCollection (every VCALENDAR of the text) or CalendarDav (the first).</summary>
        public T Deserialize<T>(Stream stream) where T : class
        {
            var result = new CalendarCollection();
            foreach (var ical in Ical.Net.CalendarCollection.Load(stream))
            {
                result.Add(FromIcal(ical));
            }

            return result as T ?? result.FirstOrDefault() as T;
        }

        private static CalendarEvent ToIcal(EventDav item)
        {
            var result = new CalendarEvent
            {
                Uid = item.UID,
                Sequence = item.Sequence,
                Summary = item.Summary,
                Description = item.Description,
                Location = item.Location,
                DtStart = ToIcal(item.Start, item.StartTimeZone, item.IsAllDay),
                DtEnd = ToIcal(item.End, item.EndTimeZone, item.IsAllDay),
                Created = ToIcal(item.Created, null, false),
                LastModified = ToIcal(item.LastModified, null, false),
                RecurrenceRule = item.RRule == null ? null : ToIcal(item.RRule, item.IsAllDay)
            };

            if (item.RecurrenceId != null)
            {
                result.RecurrenceIdentifier = new RecurrenceIdentifier(ToIcal(item.RecurrenceId, item.StartTimeZone, item.IsAllDay), null);
            }

            if (item.ExDate != null)
            {
                result.ExceptionDates.AddRange(item.ExDate.Select(x => ToIcal(x, item.StartTimeZone, item.IsAllDay)));
            }

            foreach (var attendee in item.Attendees)
            {
                result.Attendees.Add(new IcalAttendee(attendee.ToString())
                {
                    CommonName = string.IsNullOrEmpty(attendee.Address.DisplayName) ? null : attendee.Address.DisplayName
                });
            }

            return result;
        }

        private static RecurrencePattern ToIcal(Recurrence recurrence, bool isAllDay)
        {
            var result = new RecurrencePattern(Enum.Parse<FrequencyType>(recurrence.Frequency.ToString()), recurrence.Interval ?? 1)
            {
                Count = recurrence.Count,
                Until = ToIcal(recurrence.Until, null, isAllDay)
            };

            if (recurrence.ByMonth != null)
            {
                result.ByMonth.Add(recurrence.ByMonth.Value);
            }

            if (recurrence.ByMonthDay != null)
            {
                result.ByMonthDay.Add(recurrence.ByMonthDay.Value);
            }

            int? ordinal = null;
            foreach (var day in recurrence.ByDay ?? Array.Empty<string>())
            {
                if (int.TryParse(day, out var number))
                {
                    ordinal = number == 0 ? null : number;
                    continue;
                }

                result.ByDay.Add(new WeekDay(ordinal + day.TrimStart('-', '+')));
            }

            return result;
        }

        private static CalDateTime ToIcal(DateTime? value, string timeZone, bool isAllDay)
        {
            if (value == null)
            {
                return null;
            }

            if (isAllDay)
            {
                return new CalDateTime(DateOnly.FromDateTime(value.Value));
            }

            return string.IsNullOrEmpty(timeZone)
                ? new CalDateTime(value.Value.Kind == DateTimeKind.Local ? value.Value.ToUniversalTime() : value.Value, CalDateTime.UtcTzId, true)
                : new CalDateTime(value.Value, timeZone, true);
        }

        private static CalendarDav FromIcal(IcalCalendar ical)
        {
            var result = new CalendarDav();
            foreach (var zone in ical.TimeZones)
            {
                var timeZone = new TimeZone();
                timeZone.AddRange(zone.TimeZoneInfos.Select(x => new TimeZone.Observance
                {
                    ID = x.TzId ?? zone.TzId,
                    OffsetFrom = x.OffsetFrom?.Offset,
                    OffsetTo = x.OffsetTo?.Offset
                }));
                result.TimeZones.Add(timeZone);
            }

            foreach (var item in ical.Events)
            {
                result.AddItem(FromIcal(item));
            }

            return result;
        }

        private static EventDav FromIcal(CalendarEvent item)
        {
            var end = item.DtEnd ?? item.DtStart?.Add(item.EffectiveDuration);
            var result = new EventDav
            {
                UID = item.Uid,
                Sequence = item.Sequence,
                Summary = item.Summary,
                Description = item.Description,
                Location = item.Location,
                Start = FromIcal(item.DtStart),
                StartTimeZone = GetTimeZone(item.DtStart),
                End = FromIcal(end),
                EndTimeZone = GetTimeZone(end),
                IsAllDay = item.DtStart != null && !item.DtStart.HasTime,
                Created = FromIcal(item.Created),
                LastModified = FromIcal(item.LastModified),
                RecurrenceId = FromIcal(item.RecurrenceIdentifier?.StartTime),
                RRule = FromIcal(item.RecurrenceRule)
            };

            var exDates = item.ExceptionDates.GetAllDates().Select(x => FromIcal(x).Value).ToList();
            if (exDates.Count > 0)
            {
                result.ExDate = exDates;
            }

            foreach (var attendee in item.Attendees)
            {
                if (attendee.Value != null && attendee.Value.Scheme == Uri.UriSchemeMailto &&
                    MailAddress.TryCreate(attendee.Value.UserInfo + "@" + attendee.Value.Host, attendee.CommonName, out var address))
                {
                    result.Attendees.Add(new Attendee(address));
                }
            }

            return result;
        }

        private static Recurrence FromIcal(RecurrenceRule rule)
        {
            if (rule == null || !Enum.TryParse<Frequencies>(rule.Frequency.ToString(), out var frequency))
            {
                return null;
            }

            var byDay = new List<string>();
            foreach (var day in rule.ByDay)
            {
                if (day.Offset != null)
                {
                    byDay.Add(day.Offset.Value.ToString());
                }

                byDay.Add((day.Offset < 0 ? "-" : "") + day.DayOfWeek.ToString().Substring(0, 2).ToUpperInvariant());
            }

            return new Recurrence
            {
                Frequency = frequency,
                Interval = rule.Interval,
                Count = rule.Count,
                Until = FromIcal(rule.Until),
                ByMonth = rule.ByMonth.Count > 0 ? rule.ByMonth[0] : null,
                ByMonthDay = rule.ByMonthDay.Count > 0 ? rule.ByMonthDay[0] : null,
                ByDay = byDay.Count > 0 ? byDay.ToArray() : null
            };
        }

        /// <summary>UTC times come back with Kind Utc; others as their wall time (Kind Unspecified).</summary>
        private static DateTime? FromIcal(CalDateTime value)
        {
            if (value == null)
            {
                return null;
            }

            return value.IsUtc ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value;
        }

        private static string GetTimeZone(CalDateTime value)
        {
            return value == null || value.IsUtc ? null : value.TzId;
        }
    }
}
