/*
 * Calendar and time-zone helpers for moving dates between the server's local zone and a client
 * zone. The day bounds, week stepping and week numbering work on DateTime values directly.
 * AddWeeks and the single-argument FirstDayOfWeek use a calendar and a Monday week start that are
 * fixed when the type first loads. The zone converters treat dates within one day of
 * DateTime.MinValue or MaxValue as fixed points, and the SrDate methods chain those converters
 * around StartOfDay and EndOfDay. A second group maps zone ids in both directions from an embedded
 * XML resource, loaded lazily once under a lock, and caches the TimeZoneInfo objects it resolves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using TORTELIO.Storage.Server.Common.Exceptions;

namespace TORTELIO.Storage.Server.Common.Utilities
{
    public static class DateUtil
    {
        /// <summary>
        /// Captured once from the culture of whichever thread first touches the class, so later
        /// culture changes do not reach AddWeeks(dt, interval).
        /// </summary>
        private static readonly Calendar _calendar;
        private static readonly DayOfWeek _firstDayOfWeek;
        static DateUtil()
        {
            _calendar = CultureInfo.CurrentCulture.Calendar;
            _firstDayOfWeek = DayOfWeek.Monday;
        }
        /// <summary>
        /// Возвращает начало дня даты.
        /// </summary>
        public static DateTime StartOfDay(DateTime dt)
        {
            // Subtracting each component keeps Kind but leaves any ticks finer than a millisecond
            // in place. Unlike dt.Date, the result can therefore lie a fraction of a millisecond
            // after midnight.
            dt = dt.AddHours(-dt.Hour);
            dt = dt.AddMinutes(-dt.Minute);
            dt = dt.AddSeconds(-dt.Second);
            return dt.AddMilliseconds(-dt.Millisecond);
        }
        /// <summary>
        /// Возвращает конец дня даты.
        /// </summary>
        public static DateTime EndOfDay(DateTime dt)
        {
            // Returns the next midnight as an exclusive end: 14:30 on one day gives 00:00 of the
            // next. Within the last day of the range AddDays(1) would overflow, so MaxValue is
            // returned instead.
            if (dt > DateTime.MaxValue.AddDays(-1))
            {
                return DateTime.MaxValue;
            }
            return StartOfDay(dt).AddDays(1);
        }
        /// <summary>
        /// Добавить недели. Использует настройки по умолчанию 
        /// для определения первого дня недели.
        /// </summary>
        public static DateTime AddWeeks(DateTime dt, int interval)
        {
            return AddWeeks(_calendar, dt, interval, _firstDayOfWeek);
        }
        /// <summary>
        /// Добавить недели. Позволяет задать календарь и 
        /// первый день недели.
        /// </summary>
        public static DateTime AddWeeks(Calendar calendar, DateTime dt, int interval, DayOfWeek firstDayOfWeek)
        {
            if (calendar == null)
            {
                throw new ArgumentNullException("calendar");
            }

            // note is the week number of dt. firstWeekPrevYear is the week number of the previous
            // year's December 31, and lastWeekYear is that of this year's December 31.
            var note = calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, firstDayOfWeek);
            var firstWeekPrevYear = calendar.GetWeekOfYear(new DateTime(dt.Year - 1, 12, 31, 0, 0,0, DateTimeKind.Local),
                CalendarWeekRule.FirstFourDayWeek, firstDayOfWeek);
            var lastWeekYear = calendar.GetWeekOfYear(new DateTime(dt.Year, 12, 31, 0, 0, 0, DateTimeKind.Local),
                CalendarWeekRule.FirstFourDayWeek, firstDayOfWeek);
            var current = note + interval;

            // A January day still in the previous year's last week counts as week 0, so the target
            // becomes interval itself; interval 2 targets week 2.
            if (dt.Month == 1 && note == firstWeekPrevYear)
            {
                current = interval;
                note = 0;
            }

            // Wraps the target across the year end. Week 51 plus 3 in a 52-week year gives 54 - 52
            // = 2. Week 2 minus 3 gives -1, and with 52 weeks in the previous year that becomes 52
            // - 1 = 51.
            if (current > lastWeekYear)
            {
                current = current - lastWeekYear;
            }
            else if (current <= 0)
            {
                current = firstWeekPrevYear + current;
            }

            // Steps whole weeks toward the target until the calendar reports the target week. With
            // interval 0, note already equals current, so the loop is skipped.
            int delta = (interval > 0) ? 7 : -7;
            while (note != current)
            {
                dt = dt.AddDays(delta);
                note = calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, firstDayOfWeek);
            }

            //go to startOfWeek
            while (dt.DayOfWeek != firstDayOfWeek)
            {
                // Stepping back day by day keeps the time of day, so the result is the week's
                // first day at dt's original time, not at midnight.
                dt = dt.AddDays(-1);
            }

            return dt;
        }

        /// <summary>
        /// Возвращает первый день недели, используя настройки по умолчанию
        /// для определения первого дня.
        /// </summary>
        public static DateTime FirstDayOfWeek(DateTime dt)
        {
            return FirstDayOfWeek(dt, _firstDayOfWeek);
        }

        public static DateTime FirstDayOfWeek(DateTime dt, DayOfWeek firstDayOfWeek)
        {
            // Walks back at most six days and keeps the time of day.
            while (dt.DayOfWeek != firstDayOfWeek)
            {
                dt = dt.AddDays(-1);
            }
            return dt;
        }

        public static int Iso8601WeekNumber(DateTime dt)
        {
            // Reads the current culture's calendar on every call, unlike AddWeeks, and always
            // counts weeks from Monday.
            var calendar = CultureInfo.CurrentCulture.Calendar;
            var day = calendar.GetDayOfWeek(dt);
            // The Thursday of the week decides its ISO week number.
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday && dt < DateTime.MaxValue.AddDays(-3))
            {
                dt = dt.AddDays(3);
            }
            return calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        public static int GetWeekOfMonth(DateTime dt)
        {
            // January days whose ISO week is above 5 belong to the previous year's last week and
            // are reported as week 0.
            int currWeekOfYear = Iso8601WeekNumber(dt);
            if (dt.Month == 1 && currWeekOfYear > 5)
            {
                return 0;
            }
            // Late December dates in the next year's week 1 stay in December's last week.
            if (dt.Month == 12 && currWeekOfYear < 5)
            {
                currWeekOfYear = Iso8601WeekNumber(dt.AddDays(-7)) + 1;
            }
            // The base is the week of the month's first day, and a January first day in the
            // previous year's week counts as week 1. Example: a date in week 12 of a month whose
            // first day is in week 10 gives 12 - 10 + 1 = 3.
            int aWeekOfYearStartMonth = Iso8601WeekNumber(dt.AddDays(1 - dt.Day));
            if (dt.Month == 1 && aWeekOfYearStartMonth > 5)
            {
                aWeekOfYearStartMonth = 1;
            }
            return currWeekOfYear - aWeekOfYearStartMonth + 1;
        }
        /// <summary>
        /// Converts client DateTime to server DateTime.
        /// </summary>
        /// <param name="clientDateTime">Client date and time.</param>
        /// <param name="clientTimeZone">Client TimeZoneInfo.</param>
        public static DateTime ConvertClientDateTimeToServer(DateTime clientDateTime, TimeZoneInfo clientTimeZone)
        {
            if (clientTimeZone == null)
            {
                throw new ArgumentNullException ("clientTimeZone");
            }
            // when x2t lib convert such huge XLSX date to double format get exception: 
            // "Ожидалось, что результатом будет рациональное число Parameter name: v"
            DateTime result;
            // Dates within one day of either end of the range are only relabelled Local, not
            // shifted, since a zone offset could carry them past DateTime.MinValue or MaxValue.
            if (clientDateTime > DateTime.MaxValue.AddDays(-1))
            {
                result = DateTime.SpecifyKind(clientDateTime, DateTimeKind.Local);
            }
            else if (clientDateTime < DateTime.MinValue.AddDays(1))
            {
                result = DateTime.SpecifyKind(clientDateTime, DateTimeKind.Local);
            }
            else if(clientTimeZone.Id != TimeZoneInfo.Local.Id)
            {
                // Kind is set to Unspecified because ConvertTime with an explicit source zone
                // throws when a Local or Utc Kind disagrees with that zone.
                clientDateTime = DateTime.SpecifyKind(clientDateTime, DateTimeKind.Unspecified);
                result = TimeZoneInfo.ConvertTime(clientDateTime, clientTimeZone, TimeZoneInfo.Local);
            }
            else
            {
                // When the zone is the same, the value is returned as it is with its original
                // Kind, unlike the edge cases above, which force Local.
                result = clientDateTime;
            }

            return result;
        }

        /// <summary>
        /// Change date time zone.
        /// </summary>
        public static DateTime ChangeDateTz(DateTime date, TimeZoneInfo dateTz, TimeZoneInfo newTz)
        {
            if (dateTz == null)
            {
                throw new ArgumentNullException ("dateTz");
            }
            if (newTz == null)
            {
                throw new ArgumentNullException ("newTz");
            }
            // when x2t lib convert such huge XLSX date to double format get exception: 
            // "Ожидалось, что результатом будет рациональное число Parameter name: v"
            DateTime result;
            if (date > DateTime.MaxValue.AddDays(-1))
            {
                result = DateTime.SpecifyKind(date, DateTimeKind.Local);
            }
            else if (date < DateTime.MinValue.AddDays(1))
            {
                result = DateTime.SpecifyKind(date, DateTimeKind.Local);
            }
            else if(dateTz.Id != newTz.Id)
            {
                // Zones are compared by Id only. Differing ids get the same Unspecified relabel
                // before ConvertTime as in ConvertClientDateTimeToServer.
                date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
                result = TimeZoneInfo.ConvertTime(date, dateTz, newTz);
            }
            else
            {
                result = date;
            }

            return result;
        }

        /// <summary>
        /// Преобразует дата-время из часового пояса системы в часовой пояс клиента
        /// </summary>
        /// <param name="serverDateTime">дата-время сервера</param>
        /// <param name="clientTimeZone">часовой пояс клиента</param>
        public static DateTime ConvertServerDateTimeToClient(DateTime serverDateTime, TimeZoneInfo clientTimeZone)
        {
            if (clientTimeZone == null)
            {
                throw new ArgumentNullException ("clientTimeZone");
            }
            // when x2t lib convert such huge XLSX date to double format get exception: 
            // "Ожидалось, что результатом будет рациональное число Parameter name: v"
            if (serverDateTime > DateTime.MaxValue.AddDays(-1))
            {
                return DateTime.SpecifyKind(serverDateTime, DateTimeKind.Local);
            }

            if (serverDateTime < DateTime.MinValue.AddDays(1))
            {
                return DateTime.SpecifyKind(serverDateTime, DateTimeKind.Local);
            }

            if (clientTimeZone.Id != TimeZoneInfo.Local.Id)
            {
                // The source zone follows Kind: Utc values convert from UTC, while Local and
                // Unspecified values convert from the server's local zone.
                var sourceTimeZone = serverDateTime.Kind == DateTimeKind.Utc ? TimeZoneInfo.Utc : TimeZoneInfo.Local;
                serverDateTime = DateTime.SpecifyKind(serverDateTime, DateTimeKind.Unspecified);
                return TimeZoneInfo.ConvertTime(serverDateTime, sourceTimeZone, clientTimeZone);
            }

            // When the client zone matches the server's, a Utc value is moved to local time and
            // any other Kind is returned unchanged.
            if(serverDateTime.Kind == DateTimeKind.Utc)
            {
                return serverDateTime.ToLocalTime();
            }

            return serverDateTime;
        }

        /// <summary>
        /// Возвращает дату начала дня в часовом поясе клиента
        /// </summary>
        /// <param name="srDate">дата сервера</param>
        /// <param name="clientTz">часовой пояс клиента</param>
        /// <returns>дата начала дня клиента в часовом поясе сервера</returns>
        public static DateTime SrDateOfClientStartDate(this DateTime srDate, TimeZoneInfo clientTz)
        {
            // Round trip: server time to client time, then the start of the client's day, then
            // back to server time. Example: with the server on UTC and the client at UTC-5, 03:00
            // server time becomes 22:00 on the client's previous day. That day's client midnight
            // then maps to 05:00 server time on the previous day.
            return ConvertClientDateTimeToServer(StartOfDay(ConvertServerDateTimeToClient(srDate, clientTz)), clientTz);
        }

        /// <summary>
        /// Возвращает дату конца дня в часовом поясе клиента
        /// </summary>
        /// <param name="srDate">дата сервера</param>
        /// <param name="clientTz">часовой пояс клиента</param>
        /// <returns>дата конца дня клиента в часовом поясе сервера</returns>
        public static DateTime SrDateOfClientEndDate(this DateTime srDate, TimeZoneInfo clientTz)
        {
            // The same chain with EndOfDay gives the server time of the client's next midnight, an
            // exclusive bound. In the example above that is 05:00 server time on the server's own
            // date.
            return ConvertClientDateTimeToServer(EndOfDay(ConvertServerDateTimeToClient(srDate, clientTz)), clientTz);
        }

        /// <summary>
        /// Both maps are filled together by LoadMappings and read with double-checked locking.
        /// volatile makes the published dictionaries visible to threads that skip the lock.
        /// </summary>
        static volatile System.Collections.Generic.Dictionary<string, string> _olsonWindowsTimes;
        static volatile Dictionary<string, string> _windowsOlsonTimes;
        /// <summary>
        /// Caches resolved zones by id, ignoring case. The dictionary is not thread-safe on its
        /// own, so every read and write here takes _locker.
        /// </summary>
        private static readonly Dictionary<string, TimeZoneInfo> _timeZones =
            new Dictionary<string, TimeZoneInfo>(StringComparer.InvariantCultureIgnoreCase);
        private static readonly object _locker = new object();

        static Dictionary<string, string> OlsonWindowsTimes
        {
            get
            {
                // Either getter loads both maps, because LoadMappings assigns both fields at once.
                if (_olsonWindowsTimes == null)
                {
                    lock (_locker)
                    {
                        if (_olsonWindowsTimes == null)
                            LoadMappings();
                    }
                }
                return _olsonWindowsTimes;
            }
        }

        static Dictionary<string, string> WindowsOlsonTimes
        {
            get
            {
                if (_windowsOlsonTimes == null)
                {
                    lock (_locker)
                    {
                        if (_windowsOlsonTimes == null)
                            LoadMappings();
                    }
                }
                return _windowsOlsonTimes;
            }
        }

        static void LoadMappings()
        {
            var ianaWindowsTimes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            var windowsIanaTimes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            // A missing resource leaves both maps empty but non-null. Loading is then never
            // retried, and every later lookup fails with the lookup methods' exceptions.
            using (var resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TORTELIO.Storage.Server.Common.Utilities.WindowsZones.xml"))
            {
                if (resStream != null)
                {
                    // With no XmlResolver and DTD processing set to Ignore, the reader fetches
                    // nothing beyond the embedded stream.
                    using (var reader = new StreamReader(resStream))
                    using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings()
                                                                        {
                                                                          XmlResolver = null,
                                                                          DtdProcessing = DtdProcessing.Ignore
                                                                        }))
                    {
                        var xPathDocument = new XPathDocument(xmlReader);
                        var nodeIterator = xPathDocument.CreateNavigator().Select("/supplementalData/windowsZones/mapTimezones/mapZone");
                        while (nodeIterator.MoveNext())
                        {
                          var nav = nodeIterator.Current;
                          if (nav != null)
                          {
                            // type may list several ids separated by spaces, and each of them maps
                            // to the single other value. The reverse map keeps only the first type
                            // id seen for each other value, and duplicate keys keep their first
                            // mapping. An absent attribute reads as empty text, which gives an
                            // empty key.
                            var timezones = nav.GetAttribute("type", string.Empty).Split(' ');
                            var iana = nav.GetAttribute("other", string.Empty);
                            foreach (var timezone in timezones)
                            {
                              if (!ianaWindowsTimes.ContainsKey(timezone))
                                ianaWindowsTimes.Add(timezone, iana);
                              if (!windowsIanaTimes.ContainsKey(iana))
                                windowsIanaTimes.Add(iana, timezone);
                            }
                          }
                        }
                    }
                }
            }

            // Both maps are fully built before being published, so readers never see a half-filled
            // dictionary.
            _olsonWindowsTimes = ianaWindowsTimes;
            _windowsOlsonTimes = windowsIanaTimes;
        }

        public static string GetOlsoneTzIdFromWindowsTzId(string windowsTzId)
        {
          // Looks up by the other attribute and returns the first type id recorded for it. Unknown
          // ids throw EntityNotFoundException, and a null id throws from ContainsKey.
          if (WindowsOlsonTimes.ContainsKey(windowsTzId))
            {
              return WindowsOlsonTimes[windowsTzId];
            }
            throw new EntityNotFoundException(string.Format("Could not find Olson TimeZone id by windows id = '{0}'", windowsTzId));
        }

        public static TimeZoneInfo GetTimeZoneInfoByOlsoneTzId(string olsonTimeZoneId)
        {
            // The builder gathers the id, the mapped value and any lookup exception, so the final
            // TimeZoneNotFoundException carries the whole trail.
            var error = new StringBuilder();
            error.AppendFormat("olsonTimeZoneId: {0}\n", olsonTimeZoneId);

            TimeZoneInfo timezone = null;
            lock (_locker)
            {
                if (_timeZones.ContainsKey(olsonTimeZoneId))
                    timezone = _timeZones[olsonTimeZoneId];
            }

            if (timezone == null)
            {
              // An id absent from the map throws at once, with only the id as the message.
              if (!OlsonWindowsTimes.ContainsKey(olsonTimeZoneId))
              {
                throw new TimeZoneNotFoundException(olsonTimeZoneId);
              }
                var timeZoneId = OlsonWindowsTimes[olsonTimeZoneId];
                error.AppendFormat("WinTZ: {0}\n", timeZoneId);
                // An empty mapped value skips the system lookup and falls through to the error
                // below.
                if (!string.IsNullOrEmpty(timeZoneId))
                {
                    // The system lookup runs outside the lock, so two threads may resolve the same
                    // id. The ContainsKey check before Add keeps the first result and avoids a
                    // duplicate-key exception.
                    try
                    {
                        timezone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                    }
                    catch (TimeZoneNotFoundException tzException)
                    {
                        error.AppendFormat("TimeZoneNotFoundException:{0}", tzException);
                    }
                    catch (InvalidTimeZoneException tzException)
                    {
                        error.AppendFormat("InvalidTimeZoneException:{0}", tzException);
                    }
                }
                // Only successes are cached, so a failed id is looked up again on every call.
                if (timezone != null)
                {
                    lock (_locker)
                    {
                        if (!_timeZones.ContainsKey(olsonTimeZoneId))
                        {
                            _timeZones.Add(olsonTimeZoneId, timezone);
                        }
                    }
                }
            }

            if (timezone == null)
            {
                throw new TimeZoneNotFoundException(error.ToString());
            }
            return timezone;
        }
    }
}
