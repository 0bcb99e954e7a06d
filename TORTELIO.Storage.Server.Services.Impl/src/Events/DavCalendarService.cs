/*
 * Connects a CalDAV front end to the calendar and event stores. It lists the calendars a user can
 * see, converts stored events (one-time events, recurring series and their exceptions) into
 * iCalendar objects, and writes incoming iCalendar data back as events, series and exceptions.
 * Calendars and events that have no Uid get one generated and saved the first time they are read,
 * so later uid lookups such as GetObject and DeleteObject can find them. Reads share
 * GetCalendarObjects and MapEvent, and saves go through ICalDavMapperService and IEventService.
 * Exception records tie a recurring series to a replacement event detail or to a skipped date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using CalDav.Server.Contracts;
using CalDav.Server.Contracts.Components;
using CalDav.Server.Contracts.Enums;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TimeZone = CalDav.Server.Contracts.Components.TimeZone;
using EventException = TORTELIO.Storage.Server.Dal.Events.EventException;
using EventStatus = TORTELIO.Storage.Server.Dal.Events.Entities.EventStatus;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    using CalDav = global::CalDav;

    /// <summary>
    /// Every public lookup accepts a null user in some form. A null user usually means reading
    /// through the calendar's owner or skipping the per-user filter, so callers must pass the real
    /// user whenever access rules apply.
    /// </summary>
    public sealed class DavCalendarService : IDavCalendarService
    {
        private readonly ICalendarService _calendarService;

        private readonly IEventService _eventService;

        private readonly IUserRepository _userRepository;

        private readonly IAddressBookService _addressBookService;

        private readonly ICalDavMapperService _calDavMapperService;

        /// <summary>
        /// Exception records link a series (FromRecurringId) to an occurrence start date and,
        /// optionally, to a replacement event detail (DetailId). A record with no detail means the
        /// occurrence is skipped.
        /// </summary>
        private readonly IEventExceptionRepository _eventExceptionRepository;

        private readonly IEventRepository _eventRepository;

        private readonly IContactRepository _contactRepository;

        public DavCalendarService(ICalendarService calendarService, IEventService eventService, IUserRepository userRepository, 
        IAddressBookService addressBookService, ICalDavMapperService calDavMapperService, IEventExceptionRepository eventExceptionRepository, 
        IEventRepository eventRepository, IContactRepository contactRepository)
        {
            _calendarService = calendarService;
            _eventService = eventService;
            _userRepository = userRepository;
            _addressBookService = addressBookService;
            _calDavMapperService = calDavMapperService;
            _eventExceptionRepository = eventExceptionRepository;
            _eventRepository = eventRepository;
            _contactRepository = contactRepository;
        }

        /// <summary>
        /// Calendars come from the user's available set. A calendar with no Uid gets a new Guid,
        /// which is saved before mapping, because MapItem uses the Uid as the CalDAV ID.
        /// </summary>
        public IQueryable<ICalendarInfo> GetCalendars(User user)
        {
            var availableCalendars = _calendarService.GetAvailableCalendars(user);
            var calendars = new List<ICalendarInfo>();
            foreach (var availableCalendar in availableCalendars.Values)
            {
                if (string.IsNullOrEmpty(availableCalendar.Uid))
                {
                    availableCalendar.Uid = Guid.NewGuid().ToString();
                    _calendarService.Save(availableCalendar, user);
                }

                var calendarDavInfo = MapItem(availableCalendar);
                SetAccessRights(user, availableCalendar, calendarDavInfo);
                calendars.Add(calendarDavInfo);
            }

            return calendars.AsQueryable();
        }

        /// <summary>
        /// Description repeats Name. When the calendar has no Timestamp, LastModified falls back to
        /// the current UTC time, so it changes on every call.
        /// </summary>
        private static CalendarDavInfo MapItem(Calendar availableCalendar) =>
            new CalendarDavInfo
            {
                Description = availableCalendar.Name,
                ID = availableCalendar.Uid,
                Name = availableCalendar.Name,
                LastModified = availableCalendar.Timestamp ?? DateTime.UtcNow,
                Color = availableCalendar.Color
            };

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_' and then trims leading
        /// and trailing underscores. For example, "a/b/" becomes "a_b_" and then "a_b". Null input
        /// returns null.
        /// </summary>
        private static string MakePathSafe(string input)
        {
            if (input == null)
                return null;
            foreach (var c in Path.GetInvalidFileNameChars())
                input = input.Replace(c, '_');

            return input.Trim('_');
        }

        /// <summary>
        /// The saved calendar returned by the service is the one that gets mapped, so any Uid or
        /// Timestamp it set appears in the result.
        /// </summary>
        public ICalendarInfo CreateCalendar(Calendar calendar, User user)
        {
            var saveCalendar = _calendarService.Save(calendar, user);
            var calendarDavInfo = MapItem(saveCalendar);
            SetAccessRights(user, saveCalendar, calendarDavInfo);

            return calendarDavInfo;
        }

        public ICalendarInfo GetCalendarById(string id, User user)
        {
            var foundCalendar = GetCalendar(id, user);

            if (foundCalendar == null)
                return null;

            // With no user, the lookup runs as the calendar's owner. SetAccessRights then always
            // grants write access in that case.
            if (user == null)
                user = _userRepository.Get(foundCalendar.OwnerId);

            var calendarDavInfo = MapItem(foundCalendar);
            SetAccessRights(user, foundCalendar, calendarDavInfo);
            return calendarDavInfo;
        }

        /// <summary>
        /// Only the owner gets HasWriteAccess set to true; for anyone else the flag keeps its
        /// default. The user must be non-null here, because its Id is read.
        /// </summary>
        private static void SetAccessRights(User user, Calendar found, CalendarDavInfo calendarDavInfo)
        {
            if (found.OwnerId == user.Id)
                calendarDavInfo.HasWriteAccess = true;
        }

        /// <summary>
        /// A null user means a direct lookup by id with no per-user filter. Otherwise the calendar
        /// must be among the user's available calendars and match on Uid.
        /// </summary>
        private Calendar GetCalendar(string id, User user)
        {
            if (user == null)
                return _calendarService.Get(id);
            return _calendarService.GetAvailableCalendars(user)
                .Values.FirstOrDefault(x => x.Uid == id);
        }

        /// <summary>
        /// When no user is given, the event is looked up under the calendar owner's id.
        /// </summary>
        public List<ICalendarObject> GetObjectByUid(string calendarId, string uid, User user)
        {
            var foundCalendar = GetCalendar(calendarId, user);
            if (foundCalendar == null)
                return new List<ICalendarObject>();
            return GetObject(uid, user != null ? user.Id : foundCalendar.OwnerId);
        }

        public SaveEventRequest GetRequestFromIcs(Stream ics, User user)
        {
            CalDav.Server.Contracts.CalendarSerializer calendarSerializer =
                new CalDav.Server.Contracts.CalendarSerializer();

            var calendarCollection =
                calendarSerializer.Deserialize<CalDav.Server.Contracts.CalendarCollection>(ics);


            // Only the first event of the first calendar in the stream is used; any further events
            // are ignored.
            var fromIcs = calendarCollection.FirstOrDefault()
                .Events.FirstOrDefault();
            // Imported events always go to the user's calendar of type Default. Without one, a
            // NotFound ApiException is thrown.
            var defaultCalendar = _calendarService.GetAvailableCalendars(user)
                .Select(x => x.Value)
                .FirstOrDefault(x => x.Type == CalendarType.Default);

            if (defaultCalendar == null)
                throw new ApiException(ApiStatusCode.NotFound, "Not found default calendar");

            if (!string.IsNullOrEmpty(fromIcs.UID))
            {
                var eventId = _eventRepository.Get(fromIcs.UID, user.Id);
                // A UID the user has no event for, or a UID that already contains an underscore,
                // gets "_" and the user id appended. For example, unknown "abc" for user 7 becomes
                // "abc_7".
                if (eventId == 0 || fromIcs.UID.Contains("_"))
                {
                    fromIcs.UID = $"{fromIcs.UID}_{user.Id}";
                }
            }


            return _calDavMapperService.MapEvent(fromIcs, defaultCalendar, user);
        }

        public string GetIcs(long eventId)
        {
            // Only the first object is serialized. For a recurring event that is the series
            // master, because GetCalendarObject adds it before its exceptions.
            var calendars = GetCalendarObject(eventId);
            return GetIcs(calendars.FirstOrDefault());
        }

        public string GetIcs(ICalendarObject obj)
        {
            // The object is wrapped in a one-item calendar, serialized to memory and decoded as
            // UTF-8 text.
            var collection = new CalDav.Server.Contracts.CalendarDav();
            collection.AddItem(obj);
            var serializer = new CalDav.Server.Contracts.CalendarSerializer();
            using var memoryStream = new MemoryStream();
            serializer.Serialize(memoryStream, collection);

            return Encoding.UTF8.GetString(memoryStream.ToArray());
        }


        /// <summary>
        /// The uid is resolved to an event id within the given owner's events, and that single
        /// event is then expanded into calendar objects.
        /// </summary>
        public List<ICalendarObject> GetObject(string uid, long ownerId)
        {
            var id = _eventRepository.Get(uid, ownerId);
            return GetCalendarObject(id);
        }

        private List<ICalendarObject> GetCalendarObject(long eventId)
        {
            var calendars = new List<ICalendarObject>();

            var foundEvent = _eventRepository.Get(eventId);
            if (foundEvent == null)
                return calendars;

            var details = foundEvent.Details;
            // A generated Uid is stored at once so that later uid lookups resolve to this event.
            if (string.IsNullOrEmpty(details.Uid))
            {
                details.Uid = Guid.NewGuid().ToString();
                _eventRepository.UpdateUid(details.Id, details.Uid);
            }

            // Participants must be attached before MapEvent runs, because MapEvent reads them to
            // build the attendee list.
            var foundParticipants = _eventRepository.GetParticipants(eventId);
            details.Participants = foundParticipants;

            // A one-time event is mapped at its own date. A series is mapped at its recurring
            // start date and followed by one object per exception.
            if (details.Type == EventRecurringType.NonRecurring)
            {
                var date = foundEvent.Date;
                calendars.Add(MapEvent(details, date));
            }
            else if (details != null)
            {
                // A series without a start date yields an empty list.
                if (details.Recurring?.StartDate == null)
                    return calendars;

                var exceptions = _eventExceptionRepository.GetByRecurringIds(new List<long> { details.Recurring.Id });
                var eventDav = MapEvent(details, details.Recurring.StartDate.Value);
                var exceptionDavs = MapExceptions(exceptions, eventDav, details);
                calendars.Add(eventDav);
                calendars.AddRange(exceptionDavs);
            }


            return calendars;
        }

        private EventDav MapEvent(EventDetail eventDetail, DateTime startDate)
        {
            // Durations above 84000 seconds mark the event as all-day. For example, 90000 seconds
            // is all-day and 3600 is not.
            var isFullday = eventDetail.DurationInSeconds > 84000;

            // End is Start plus the duration. For example, a 10:00 start with 5400 seconds gives
            // an 11:30 end.
            var eventDav = new EventDav
            {
                Description = eventDetail.Description,
                End = startDate.AddSeconds(eventDetail.DurationInSeconds),
                Start = startDate,
                Location = eventDetail.Address,
                Created = eventDetail.Timestamp,
                LastModified = eventDetail.LastModificationDate,
                IsAllDay = isFullday,
                Summary = eventDetail.Name,
                UID = eventDetail.Uid
            };

            if (eventDetail.Participants.FastAny())
            {
                // Only participants of the ContactPerson entity type become attendees, each
                // contact once. Contacts without an email are skipped.
                var contactIds = eventDetail.Participants
                    .Where(x => x.EntityType == EntityTypes.ContactPerson)
                    .Select(x => x.EntityId)
                    .Distinct()
                    .ToList();
                var contacts = _contactRepository.Get(contactIds);

                foreach (var contact in contacts)
                {
                    if (string.IsNullOrEmpty(contact.Email))
                        continue;
                    eventDav.Attendees.Add(new Attendee(new MailAddress(contact.Email, contact.GetFullName())));
                }
            }


            if (eventDetail.Type != EventRecurringType.NonRecurring)
            {
                var recurring = eventDetail.Recurring;
                // For a series, Start is replaced by the recurring start date, whatever date was
                // passed in.
                eventDav.Start = recurring.StartDate;
                var recurrence = new Recurrence
                {
                    Count = recurring.Count,
                    Until = recurring.EndDate
                };
                // Interval is set only when it is positive; otherwise the recurrence keeps its
                // default.
                if (recurring.Interval != null)
                    if (recurring.Interval > 0)
                        recurrence.Interval = recurring.Interval;

                recurrence.ByMonthDay = recurring.DayNumber;
                recurrence.ByMonth = recurring.MonthNumber;
                List<string> byDay = new List<string>();

                // The week number becomes its own ByDay entry, and a negative week number prefixes
                // every weekday with "-". For example, WeekNumber -1 with Friday gives "-1" and
                // "-FR".
                if (recurring.WeekNumber != null)
                    byDay.Add(recurring.WeekNumber.Value.ToString());

                string prefix = "";
                if (recurring.WeekNumber != null)
                    if (recurring.WeekNumber.Value < 0)
                        prefix = "-";

                // DayOfWeek is a flags value, so several days can be set at once. Each set day
                // adds its two-letter code in Monday-to-Sunday order.
                if (recurring.DayOfWeek != null)
                {
                    var days = recurring.DayOfWeek.Value;
                    if (days.HasFlag(DaysOfWeek.Monday))
                        byDay.Add(prefix + "MO");
                    if (days.HasFlag(DaysOfWeek.Tuesday))
                        byDay.Add(prefix + "TU");
                    if (days.HasFlag(DaysOfWeek.Wednesday))
                        byDay.Add(prefix + "WE");
                    if (days.HasFlag(DaysOfWeek.Thursday))
                        byDay.Add(prefix + "TH");
                    if (days.HasFlag(DaysOfWeek.Friday))
                        byDay.Add(prefix + "FR");
                    if (days.HasFlag(DaysOfWeek.Saturday))
                        byDay.Add(prefix + "SA");
                    if (days.HasFlag(DaysOfWeek.Sunday))
                        byDay.Add(prefix + "SU");
                }


                // Only these four types set a frequency; any other recurring type leaves Frequency
                // unset.
                switch (eventDetail.Type)
                {
                    case EventRecurringType.Yearly:
                        recurrence.Frequency = Frequencies.Yearly;
                        break;
                    case EventRecurringType.Monthly:
                        recurrence.Frequency = Frequencies.Monthly;
                        break;
                    case EventRecurringType.Weekly:
                        recurrence.Frequency = Frequencies.Weekly;
                        break;
                    case EventRecurringType.Daily:
                        recurrence.Frequency = Frequencies.Daily;
                        break;
                }

                // ByDay is assigned only when at least one entry was collected.
                if (byDay.Any())
                    recurrence.ByDay = byDay.ToArray();

                eventDav.RRule = recurrence;
            }

            return eventDav;
        }

        public Tuple<string, DateTime> Save(string calendarId, CalDav.Server.Contracts.CalendarDav input, User user,
            ApiContext context)
        {
            // The calendar is looked up by id without a user filter, and the edit right is checked
            // afterwards. A missing calendar and a lack of rights both throw the same NotFound. A
            // null user skips the rights check.
            var foundCalendar = _calendarService.Get(calendarId);
            if (foundCalendar == null)
                throw new ApiException(ApiStatusCode.NotFound, "Not found Calendar " + calendarId);

            if (user != null && !_calendarService.HasRightsCalendar(foundCalendar.Id, user, AccessType.Edit))
                throw new ApiException(ApiStatusCode.NotFound, "Not found Calendar " + calendarId);

            // All events in the request share one lastEdit stamp, which is returned together with
            // the UID of the last event processed. An input with no events returns an empty UID.
            var eventUid = string.Empty;
            var lastEdit = DateTime.UtcNow;
            EventDataModel firstCreated = null;
            foreach (var eventDav in input.Events)
            {
                var sequence = eventDav.Sequence;
                eventUid = eventDav.UID;

                if (input.TimeZones != null)
                {
                    foreach (TimeZone timeZone in input.TimeZones)
                    {
                        // Each non-UTC time is shifted by the OffsetTo of the time zone component
                        // whose ID matches the event's zone. For example, 10:00 with a +02:00
                        // offset becomes 08:00.
                        if (eventDav.Start != null && eventDav.Start.Value.Kind != DateTimeKind.Utc)
                        {
                            var startZone =
                                timeZone.FirstOrDefault(x =>
                                    x.ID == eventDav.StartTimeZone);
                            if (startZone != null)
                                if (startZone.OffsetTo != null)
                                    eventDav.Start = eventDav.Start.Value.AddMinutes(
                                        -startZone.OffsetTo.Value.TotalMinutes);
                        }

                        if (eventDav.End != null && eventDav.End.Value.Kind != DateTimeKind.Utc)
                        {
                            var endZone =
                                timeZone.FirstOrDefault(x => x.ID == eventDav.EndTimeZone);

                            if (endZone != null)
                                if (endZone.OffsetTo != null)
                                    eventDav.End = eventDav.End.Value.AddMinutes(-endZone.OffsetTo.Value.TotalMinutes);
                        }
                    }
                }

                // A null mapping result means the event is not stored. It still gets the shared
                // LastModified stamp.
                var saveEventRequest = _calDavMapperService.MapEvent(eventDav, foundCalendar, user);

                if (saveEventRequest == null)
                {
                    eventDav.LastModified = lastEdit;
                    continue;
                }

                bool isException = false;

                // An update (existing id, sequence above 0) to a recurring event is checked
                // against that series' existing exceptions before any new save.
                if (saveEventRequest.Event.Id > 0 && sequence > 0)
                {
                    var foundEvent = _eventRepository.Get(saveEventRequest.Event.Id);
                    if (foundEvent.Details.Recurring != null)
                    {
                        var exceptions = _eventExceptionRepository.GetByRecurringIds(new List<long>
                        {
                            foundEvent.Details.Recurring.Id
                        });
                        foreach (var eventException in exceptions)
                        {
                            if (eventException.DetailId == null)
                                continue;

                            // An incoming occurrence whose RecurrenceId equals an exception's
                            // start date overwrites that exception's detail event. It is then
                            // treated as handled, and the scan stops.
                            if (eventException.StartDate == eventDav.RecurrenceId)
                            {
                                saveEventRequest.Event.Details.Id = eventException.DetailId.Value;
                                saveEventRequest.Event.Id = eventException.DetailId.Value;
                                _eventService.Save(saveEventRequest);
                                isException = true;
                                break;
                            }

                            var exceptionEvent = _eventRepository.Get(eventException.DetailId.Value);
                            // A replacement event whose date is now listed in EXDATE is deleted.
                            // Its exception record is kept but turned into a skipped occurrence
                            // with no detail.
                            if (eventDav.ExDate?.Count > 0)
                            {
                                foreach (var exception in eventDav.ExDate)
                                {
                                    if (exceptionEvent.Date == exception)
                                    {
                                        _eventService.Delete((long)eventException.DetailId, user, context);
                                        eventException.DetailId = null;
                                        eventException.Status = EventStatus.Skipped;
                                        _eventExceptionRepository.Save(eventException);
                                        isException = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // The series master is saved only once per request: from the first event with
                // sequence 0, or from the only event. Later events reuse firstCreated as their
                // series.
                if (sequence == 0 || input.Events.Count() == 1)
                {
                    if (firstCreated == null)
                    {
                        firstCreated = _eventService.Save(saveEventRequest);
                    }
                }


                if (!isException)
                {
                    // Each EXDATE on the master becomes a skipped exception covering one day from
                    // that date. This needs a saved recurring master.
                    if (eventDav.ExDate?.Count > 0 && firstCreated?.Recurring != null)
                    {
                        foreach (var exception in eventDav.ExDate)
                        {
                            _eventExceptionRepository.Save(new EventException
                            {
                                FromRecurringId = firstCreated.Recurring.Id,
                                StartDate = exception,
                                EndDate = exception.AddDays(1),
                                Status = EventStatus.Skipped,
                                OwnerId = firstCreated.OwnerId
                            });
                        }
                    }


                    // An event carrying a RecurrenceId is stored as a ThisEvent change of the
                    // master. Its end is RecurrenceId plus the duration; for example, 09:00 with
                    // 3600 seconds ends at 10:00.
                    if (eventDav.RecurrenceId != null)
                    {
                        EventExceptionModel eventExceptionModel = new EventExceptionModel()
                        {
                            Event = firstCreated,
                            StartDate = eventDav.RecurrenceId,
                            EndDate = eventDav.RecurrenceId.Value.AddSeconds(saveEventRequest
                                .Event.Details.DurationInSeconds),
                            EventId = saveEventRequest.Event.Details
                                .Id,
                            SaveType = EventSaveType.ThisEvent,
                            ToDate = saveEventRequest.Event.Date,
                            Status = EventStatus.Changed
                        };


                        var eventExceptionDataModel = eventExceptionModel;
                        _eventService.Save(eventExceptionDataModel, user);
                    }
                }

                eventDav.LastModified = lastEdit;
            }


            return Tuple.Create(eventUid, lastEdit);
        }

        public IQueryable<ICalendarObject> GetObjectsByFilter(ICalendarInfo calendar, FilterDav filter,
            User user)
        {
            // The query window starts at ten years either side of now, and a time range in the
            // filter replaces it.
            var foundCalendar = _calendarService.Get(calendar.ID);
            if (foundCalendar == null)
                throw new ApiException(ApiStatusCode.NotFound, "Calendar not found " + calendar.ID);
            var eventDataRequest = new EventDataRequest()
            {
                StartDate = DateTime.UtcNow.AddYears(-10),
                EndDate = DateTime.UtcNow.AddYears(10),
                CalendarIds = new List<long> { foundCalendar.Id },
                User = user
            };

            if (filter != null)
            {
                FillRequest(filter.Filters, eventDataRequest);
            }

            return GetCalendarObjects(eventDataRequest);
        }

        public List<EventDeleted> GetDeletedObjects(ICalendarInfo calendar, long time, User user)
        {
            var foundCalendar = _calendarService.Get(calendar.ID);
            // The long is read as DateTime ticks, so the caller must pass a tick count, not a Unix
            // time.
            return _eventRepository.GetDeletedEvents(foundCalendar.Id, new DateTime(time));
        }

        /// <summary>
        /// Walks the component filter tree depth-first. Every time range found overwrites both
        /// dates, so the last range visited wins.
        /// </summary>
        private static void FillRequest(FilterDav.CompFilter[] filterFilterFilters, EventDataRequest eventDataRequest)
        {
            foreach (var filter in filterFilterFilters)
            {
                if (filter.TimeRange != null)
                {
                    eventDataRequest.StartDate = filter.TimeRange.Start;
                    eventDataRequest.EndDate = filter.TimeRange.End;
                }


                if (filter.Filters != null)
                {
                    FillRequest(filter.Filters, eventDataRequest);
                }
            }
        }

        public IQueryable<ICalendarObject> GetObjects(ICalendarInfo calendar, User user)
        {
            // A null calendar queries every calendar available to the user; the dictionary keys
            // serve as the calendar ids of the request.
            if (calendar == null)
            {
                var availableCalendars = _calendarService.GetAvailableCalendars(user);

                var eventDataRequest = new EventDataRequest()
                {
                    StartDate = DateTime.UtcNow.AddYears(-10),
                    EndDate = DateTime.UtcNow.AddYears(10),
                    CalendarIds = availableCalendars.Select(x => x.Key)
                        .ToList(),
                    User = user
                };

                return GetCalendarObjects(eventDataRequest);
            }
            else
            {
                var foundCalendar = _calendarService.Get(calendar.ID);
                var calendarObjects = new List<ICalendarObject>();
                if (foundCalendar == null)
                    return calendarObjects.AsQueryable();
                // With no user, the query runs as the calendar's owner.
                if (user == null)
                    user = _userRepository.Get(foundCalendar.OwnerId);
                var eventDataRequest = new EventDataRequest()
                {
                    StartDate = DateTime.UtcNow.AddYears(-10),
                    EndDate = DateTime.UtcNow.AddYears(10),
                    CalendarIds = new List<long> { foundCalendar.Id },
                    User = user
                };

                return GetCalendarObjects(eventDataRequest);
            }
        }


        private IQueryable<ICalendarObject> GetCalendarObjects(EventDataRequest eventDataRequest)
        {
            var calendarObjects = new List<ICalendarObject>();

            // Exceptions are loaded by detail id so that event details which are themselves
            // exception replacements can be recognised and left out of the one-time list.
            var eventDatas = _eventRepository.Get(eventDataRequest);
            var eventExceptions = _eventExceptionRepository
                .GetByDetailIds(eventDatas.Select(x => x.Details.Id).ToList());

            foreach (var eventData in eventDatas)
            {
                // A repeating event comes once, with its exceptions, from the recurring list below;
                // the store gives every one-time event, so those outside the period are left out here.
                if (eventExceptions.Any(x => x.DetailId == eventData.Id) || eventData.Details.Type != EventRecurringType.NonRecurring
                    || eventData.Date > (eventDataRequest.EndDate ?? DateTime.MaxValue)
                    || eventData.Date.AddSeconds(eventData.Details.DurationInSeconds) < (eventDataRequest.StartDate ?? DateTime.MinValue))
                    continue;
                // The window check keeps any event that overlaps the range. For example, a 12:00
                // event with 3600 seconds and a 12:30 range start ends at 13:00, so it stays.
                calendarObjects.Add(MapEvent(eventData.Details, eventData.Date));

                // A missing Uid is generated and stored, so later uid lookups can find the event.
                if (string.IsNullOrEmpty(eventData.Details.Uid))
                {
                    eventData.Details.Uid = Guid.NewGuid()
                        .ToString();
                    _eventRepository.UpdateUid(eventData.Details.Id, eventData.Details.Uid);
                }
            }

            // Each recurring detail is mapped once at its series start date. Its exceptions are
            // matched by FromRecurringId from a single batch query.
            var recurringEvents = _eventRepository.GetRecurring(eventDataRequest);
            var recurringIds = recurringEvents.Select(x => x.Recurring.Id).ToList();
            var recurringEventExceptions = _eventExceptionRepository.GetByRecurringIds(recurringIds);
            foreach (var eventData in recurringEvents)
            {
                if (string.IsNullOrEmpty(eventData.Uid))
                {
                    eventData.Uid = Guid.NewGuid().ToString();
                    _eventRepository.UpdateUid(eventData.Id, eventData.Uid);
                }

                var eventDav = MapEvent(eventData, eventData.Recurring.StartDate.Value);
                calendarObjects.Add(eventDav);


                var foundExceptions =
                    recurringEventExceptions.Where(x => x.FromRecurringId == eventData.Recurring.Id).ToList();

                var exceptions = MapExceptions(foundExceptions, eventDav, eventData);
                calendarObjects.AddRange(exceptions);
            }

            return calendarObjects.AsQueryable();
        }


        /// <summary>
        /// Turns exception records into calendar objects. A record with no detail adds its start
        /// date to the master's ExDate list, which is created on first use.
        /// </summary>
        private List<EventDav> MapExceptions(List<EventException> foundExceptions, EventDav calendarObject,
            EventDetail original)
        {
            var result = new List<EventDav>();
            for (int i = 0; i < foundExceptions.Count; i++)
            {
                var eventException = foundExceptions[i];
                if (eventException.DetailId == null)
                {
                    if (eventException.StartDate != null)
                        (calendarObject.ExDate ??= new List<DateTime>()).Add(eventException.StartDate.Value);
                    continue;
                }

                DateTime? start = eventException.StartDate;

                // A live replacement supplies the start and details of the mapped object, taken
                // from its own recurring start when it has one. If the replacement event no longer
                // exists, the record is downgraded to skipped and saved, and mapping falls back to
                // the series details at the exception's start date.
                if (eventException.DetailId != null && eventException.Status != EventStatus.Skipped)
                {
                    var foundEvent = _eventRepository.Get((long)eventException.DetailId);
                    if (foundEvent != null)
                    {
                        start = foundEvent.Date;
                        if (foundEvent.Details.Recurring?.StartDate != null)
                        {
                            start = foundEvent.Details.Recurring.StartDate.Value;
                        }

                        original = foundEvent.Details;
                    }
                    else
                    {
                        eventException.DetailId = null;
                        eventException.Status = EventStatus.Skipped;
                        _eventExceptionRepository.Save(eventException);
                    }
                }

                var eventDav = MapEvent(original, start.Value);

                if (eventDav == null)
                    continue;

                if (eventException.StartDate != null)
                {
                    eventDav.ExDate = new List<DateTime>
                    {
                        eventException.StartDate.Value
                    };
                }

                // Each exception keeps the master's UID and uses the original occurrence start as
                // RecurrenceId, which is how iCalendar ties an override to its series.
                eventDav.RecurrenceId = eventException.StartDate;
                eventDav.UID = calendarObject.UID;


                result.Add(eventDav);
            }

            return result;
        }

        /// <summary>
        /// Deletion happens only for a known user with edit rights on an existing calendar. The uid
        /// is resolved among that user's own events. Every other case returns silently without an
        /// error.
        /// </summary>
        public void DeleteObject(string calendarId, string uid, User user, ApiContext context)
        {
            if (user == null)
                return;

            var calendar = _calendarService.Get(calendarId);
            if (calendar == null)
                return;

            if (_calendarService.HasRightsCalendar(calendar.Id, user, AccessType.Edit))
            {
                var id = _eventRepository.Get(uid, user.Id);
                if (id > 0)
                {
                    _eventService.Delete(id, user, context);
                }
            }
        }
    }
}
