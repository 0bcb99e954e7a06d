/*
 * Stores calendar events and answers queries about them, with access checks. Every public read or
 * change first loads the event through CheckRights, which lets in the owner, anyone with the
 * needed rights on the event's calendar, or a contact participant whose access covers the request.
 * Range queries go through GetEvents: one-time rows are filtered by overlap, and recurring details
 * are expanded into occurrences after their exceptions are attached, then time-zone offsets are
 * set. Save writes the detail, its participants and its single Events row, in that order. Changing
 * one occurrence of a series either rewrites the whole series or saves a new detail and records it
 * as an exception of the rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;
using EventException = TORTELIO.Storage.Server.Dal.Events.EventException;
using EventStatus = TORTELIO.Storage.Server.Dal.Events.Entities.EventStatus;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// Calendar events. An event is its detail (the id callers use) with one Events row; a
    /// recurring one also has its rule, expanded into occurrences for the asked period, less its
    /// exceptions. The owner, those who may edit the calendar and the participants with the right
    /// access may see and change an event.
    /// </summary>
    public sealed class EventService : IEventService
    {
        private readonly IEventRepository _eventRepository;
        private readonly IEventExceptionRepository _eventExceptionRepository;
        private readonly IEventCategoryRepository _eventCategoryRepository;
        private readonly IEventAttendingRepository _eventAttendingRepository;
        private readonly ICalendarRepository _calendarRepository;
        private readonly ICalendarService _calendarService;
        private readonly IContactRepository _contactRepository;
        private readonly IUserRepository _userRepository;
        private readonly IAddressBookService _addressBookService;
        private readonly IUserActionService _userActionService;
        private readonly IDocumentService _documentService;

        public EventService(IEventRepository eventRepository, IEventExceptionRepository eventExceptionRepository,
            IEventCategoryRepository eventCategoryRepository, IEventAttendingRepository eventAttendingRepository,
            ICalendarRepository calendarRepository, ICalendarService calendarService, IContactRepository contactRepository,
            IUserRepository userRepository, IAddressBookService addressBookService, IUserActionService userActionService,
            IDocumentService documentService)
        {
            _eventRepository = eventRepository;
            _eventExceptionRepository = eventExceptionRepository;
            _eventCategoryRepository = eventCategoryRepository;
            _eventAttendingRepository = eventAttendingRepository;
            _calendarRepository = calendarRepository;
            _calendarService = calendarService;
            _contactRepository = contactRepository;
            _userRepository = userRepository;
            _addressBookService = addressBookService;
            _userActionService = userActionService;
            _documentService = documentService;
        }

        /// <summary>
        /// Busy is worked out per contact over all of that contact's own calendars. A contact with
        /// no user gets a user object carrying only its ContactId, so the participation check can
        /// still match it.
        /// </summary>
        public List<IsBusyResponseItem> CheckIsBusy(IsBusyRequest request)
        {
            var result = new List<IsBusyResponseItem>();
            foreach (var contactId in request.ContactIds ?? new List<long>())
            {
                var user = _userRepository.GetByContactId(contactId);
                var calendarIds = user == null ? new List<long>() : _calendarRepository.GetByUserIds(new List<long> { user.Id }).Select(x => x.Id).ToList();
                var events = GetEvents(new EventDataRequest
                {
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    CalendarIds = calendarIds.Any() ? calendarIds : new List<long> { 0 },
                    AvailableCalendarIds = calendarIds,
                    IsCheckParticipation = true,
                    User = user ?? new User { ContactId = contactId }
                });
                // Busy is an overlap: an event that ends as the asked time begins leaves it free.
                var items = events.Where(x => x.Details.IsFree != 1
                                              && x.Date < request.EndDate
                                              && x.Date.AddSeconds(x.Details.DurationInSeconds) > request.StartDate)
                    .Select(x => new Dal.Events.FreeBusyShortEvent { Id = x.Details.Id, StartDate = x.Date, EndDate = x.Date.AddSeconds(x.Details.DurationInSeconds) })
                    .Distinct(new FreeBusyShortEventComaprator())
                    .ToList();
                // IsBusy is true when at least one overlapping event is left after events with the
                // same key are removed.
                result.Add(new IsBusyResponseItem { ContactId = contactId, IsBusy = items.Any(), Items = items });
            }

            return result;
        }

        /// <summary>
        /// No rights check is made. Participants are included, as in the checked single-event read.
        /// </summary>
        public EventDataModel GetSingleEventWithoutRights(long id)
        {
            var item = _eventRepository.Get(id);
            return item == null ? null : Map(item, true);
        }

        public List<EventDataModel> GetEventsWithoutRights(EventDataRequest request)
        {
            // No rights check is made, and no participants are loaded for list results.
            return GetEvents(request).Select(x => Map(x, false)).ToList();
        }

        public void ChangeCalendar(long calendarId, long eventId, User user)
        {
            // Moving an event needs edit rights on the event and also on the target calendar.
            CheckRights(eventId, user, AccessType.Edit);
            if (!_calendarService.HasRightsCalendar(calendarId, user, AccessType.Edit))
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {user.Id} can not add events to calendar {calendarId}");

            _eventRepository.ChangeCalendar(calendarId, eventId);
        }

        public void ChangeOwner(long userId, long eventId, User user)
        {
            // Only full access allows a change of owner. The event moves into the new owner's main
            // calendar, which is created if missing.
            CheckRights(eventId, user, AccessType.FullAccess);
            var owner = _userRepository.Get(userId) ?? throw new ApiException(ApiStatusCode.NotFound, $"User not found {userId}");
            var calendar = _calendarService.GetMain(owner) ?? _calendarService.AddMainCalendar(owner);
            _eventRepository.ChangeOwner(calendar.Id, eventId, userId);
        }

        public bool HasRights(long eventId, User user, AccessType accessType = AccessType.None)
        {
            var item = _eventRepository.Get(eventId);
            // Unlike CheckRights, a missing event gives false here instead of an error.
            return item != null && HasRights(item, user, accessType);
        }

        public EventException Save(EventExceptionModel data, User user)
        {
            var original = CheckRights(data.EventId, user, AccessType.Edit);
            // Only a repeating event can have exceptions. Otherwise this is a BadRequest.
            var recurring = original.Details.Recurring ?? throw new ApiException(ApiStatusCode.BadRequest, $"Event {data.EventId} does not repeat");
            // A skipped occurrence needs no detail of its own. The exception only records the
            // period that is left out of the series.
            if (data.Status == EventStatus.Skipped)
            {
                return _eventExceptionRepository.Save(new EventException
                {
                    FromRecurringId = recurring.Id,
                    StartDate = data.StartDate,
                    EndDate = data.EndDate,
                    OwnerId = user.Id,
                    Status = EventStatus.Skipped
                });
            }

            // GetStartEndDate decides from the original and the model whether the change becomes a
            // separate exception. A null result means nothing is saved.
            var interval = data.GetStartEndDate(original, user, GetTimeZones());
            if (interval == null)
                return null;

            var detail = interval.ExceptionDetails;
            // When no exception is needed, the change rewrites the whole series under the original
            // id, and the result is null.
            if (!interval.AddException)
            {
                detail.Id = original.Details.Id;
                Save(new SaveEventRequest { Event = new Event { Date = interval.StartDate, Details = detail }, User = user, SaveType = data.SaveType });
                return null;
            }

            // The ids are reset to 0 so that Save inserts a new detail and a new rule instead of
            // overwriting the series.
            detail.Id = 0;
            if (detail.Recurring != null)
                detail.Recurring.Id = 0;
            // A change that covers a single occurrence becomes a one-time event.
            if (interval.IntervalCount == 1)
            {
                detail.Type = EventRecurringType.NonRecurring;
                detail.Recurring = null;
            }

            var created = Save(new SaveEventRequest { Event = new Event { Date = interval.StartDate, Details = detail }, User = user, SaveType = data.SaveType });
            // The original detail is written again with the current user as its last editor.
            original.Details.CurrentUserId = user.Id;
            _eventRepository.Save(original.Details);
            return _eventExceptionRepository.Save(new EventException
            {
                FromRecurringId = recurring.Id,
                StartDate = data.StartDate,
                EndDate = data.EndDate ?? interval.EndDate,
                DetailId = created.Id,
                OwnerId = user.Id,
                Status = data.Status == EventStatus.None ? EventStatus.Changed : data.Status
            });
        }

        public List<EventDataModel> Get(GetEventRequest request)
        {
            var user = request.User;
            if (request.EventId != null)
            {
                var item = CheckRights(request.EventId.Value, user, AccessType.Read);
                // With a StartDate, a recurring event reports the occurrence at that time instead
                // of the series start. Exceptions are attached first, as in GetEvents.
                if (item.Details.Recurring != null && request.StartDate != null)
                {
                    item.Details.Exceptions = GetExceptions(item.Details.Recurring.Id);
                    // The search window is at least one second long, so a zero-length event still
                    // finds its occurrence. For example, a 3600 s event asked for at 10:00
                    // searches from 10:00 to 11:00. If no occurrence is found, the series date
                    // stays.
                    var occurrence = new EventDataRequest { StartDate = request.StartDate, EndDate = request.StartDate.Value.AddSeconds(Math.Max(item.Details.DurationInSeconds, 1)) }
                        .GetEvents(item.Details).FirstOrDefault();
                    item.Date = occurrence?.Date ?? item.Date;
                }

                return new List<EventDataModel> { Map(item, true) };
            }

            var available = _calendarService.GetAvailableCalendars(user).Keys.ToList();
            // Requested calendars are narrowed to the ones the user may see. Without a request,
            // all available calendars are used.
            var calendarIds = request.CalendarIds.FastAny() ? request.CalendarIds.Intersect(available).ToList() : available;
            var events = GetEvents(new EventDataRequest
            {
                StartDate = request.StartDate,
                EndDate = request.EndDate,
                CalendarIds = calendarIds.Any() ? calendarIds : new List<long> { 0 },
                AvailableCalendarIds = available,
                IsCheckParticipation = true,
                Query = request.Query,
                User = user
            });
            var ordered = request.Order == SortMode.Desc ? events.OrderByDescending(x => x.Date) : events.OrderBy(x => x.Date);
            // Sorting and paging happen after expansion, so occurrences count as separate items.
            // With no Count, everything after Offset is returned.
            return ordered.Skip(request.Offset).Take(request.Count ?? int.MaxValue).Select(x => Map(x, false)).ToList();
        }

        public void CopyPattern(User user)
        {
            _eventCategoryRepository.Copy(user);
        }

        public List<EventCategoryDataModel> GetCategories(GetEventRequest request)
        {
            return _eventCategoryRepository.Get(request.User.Id).Select(Map).ToList();
        }

        public EventCategoryDataModel SaveCategory(EventCategory category)
        {
            return Map(_eventCategoryRepository.Save(category));
        }

        /// <summary>
        /// A detail id above 0 means an update. A null user skips every rights check.
        /// </summary>
        public EventDataModel Save(SaveEventRequest request)
        {
            var item = request.Event;
            var details = item.Details;
            var user = request.User;
            Event old = null;
            if (details.Id > 0)
            {
                // Updates need edit rights on the event, while inserts need edit rights on the
                // target calendar.
                old = user == null ? _eventRepository.Get(details.Id) : CheckRights(details.Id, user, AccessType.Edit);
                if (old == null)
                    throw new ApiException(ApiStatusCode.NotFound, $"Event not found {details.Id}");
            }
            else if (user != null && !_calendarService.HasRightsCalendar(details.CalendarId, user, AccessType.Edit))
            {
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {user.Id} can not add events to calendar {details.CalendarId}");
            }

            // The owner never changes on update. A new event is owned by the caller, or by the
            // given OwnerId when there is no caller.
            details.OwnerId = old?.Details.OwnerId ?? user?.Id ?? details.OwnerId;
            details.CurrentUserId = user?.Id ?? details.OwnerId;
            details.Uid ??= old?.Details.Uid;
            // The sequence starts at 0 for a new event and goes up by one on each update. For
            // example, an event stored with sequence 2 is saved as 3.
            details.Sequence = (old?.Details.Sequence ?? -1) + 1;
            details.LastModificationDate = DateTime.UtcNow;
            if (details.Type == EventRecurringType.NonRecurring)
            {
                details.Recurring = null;
            }
            else
            {
                details.Recurring ??= new EventRecurring();
                // The stored rule id is kept, so an update changes the same rule row instead of
                // adding another.
                details.Recurring.Id = old?.Details.Recurring?.Id ?? details.Recurring.Id;
                // Without a start, the rule starts at the event date, with its time of day taken
                // from that date.
                if (details.Recurring.StartDate == null)
                {
                    details.Recurring.StartDate = item.Date;
                    details.Recurring.Hours = item.Date.Hour;
                    details.Recurring.Minutes = item.Date.Minute;
                    details.Recurring.Seconds = item.Date.Second;
                }
            }

            var validation = details.Validate();
            if (!validation.Item1)
                throw new ApiException(ApiStatusCode.BadRequest, validation.Item2);

            // Contacts given by address are found or created in the user's address book. Each one
            // is added once as a contact participant with read access, and existing entries are
            // never duplicated.
            if (user != null && details.ParticipantContacts.FastAny())
            {
                details.Participants ??= new List<EventParticipant>();
                foreach (var contact in details.ParticipantContacts)
                {
                    var contactId = _addressBookService.EnsureContact(new Contracts.Entities.Contact { Email = contact.Email, FullName = contact.Name, FirstName = contact.FirstName, Surname = contact.Surname, MiddleName = contact.MiddleName }, user);
                    if (details.Participants.All(x => x.EntityId != contactId || x.EntityType != EntityTypes.Contact))
                        details.Participants.Add(new EventParticipant { EntityId = contactId, EntityType = EntityTypes.Contact, AccessType = AccessType.Read });
                }
            }

            // With DoNotSaveParticipants, an update keeps the stored participant list in place of
            // the given one and does not write participants. A new event always writes its
            // participants.
            if (old != null && request.SaveType == EventSaveType.DoNotSaveParticipants)
                details.Participants = _eventRepository.GetParticipants(details.Id);

            _eventRepository.Save(details);
            if (old == null || request.SaveType != EventSaveType.DoNotSaveParticipants)
                _eventRepository.SaveParticipants(details);

            // An update reuses the id of the existing Events row so that it is overwritten. An
            // insert passes 0 to create one.
            item.Id = old == null ? 0 : _eventRepository.GetOneTime(details.Id)?.SingleId ?? 0;
            _eventRepository.Save(item);
            // Callers identify events by the detail id, so the row id is replaced before the event
            // is mapped.
            item.Id = details.Id;
            return Map(item, true);
        }

        public void Delete(long eventId, User user, ApiContext context)
        {
            // For a series, the details created for its changed occurrences are deleted before the
            // series itself.
            var item = CheckRights(eventId, user, AccessType.Edit);
            if (item.Details.Recurring != null)
            {
                foreach (var exception in _eventExceptionRepository.GetByRecurringIds(new List<long> { item.Details.Recurring.Id }).Where(x => x.DetailId != null))
                {
                    _eventRepository.Delete(exception.DetailId.Value);
                }
            }

            _eventRepository.Delete(eventId);
            // The action log keeps the whole loaded event and the request context.
            _userActionService.Save(new List<UserActionData>
            {
                new UserActionData
                {
                    Date = DateTime.UtcNow,
                    Description = $"Event deleted by user {user.Login}",
                    EntityType = EntityTypes.Events,
                    UserId = user.Id,
                    Type = UserActionType.DeleteEvents,
                    Obj = new DeleteEventActionJson { Event = item, Context = context }
                }
            });
        }

        public void DeleteCategory(long id, User user)
        {
            _eventCategoryRepository.Delete(id, user.Id);
        }

        public void AddMaterial(AddEventMaterialModelRequest request)
        {
            CheckRights(request.EventId, request.User, AccessType.Edit);
            _eventRepository.AddMaterial(request.DocumentId, request.EventId);
            // The material flag is set on add. On removal it is worked out again from the
            // materials that are left.
            _eventRepository.UpdateHasMaterial(request.EventId, true);
        }

        public void RemoveMaterial(AddEventMaterialModelRequest request)
        {
            CheckRights(request.EventId, request.User, AccessType.Edit);
            _eventRepository.DeleteMaterial(request.DocumentId, request.EventId);
            _eventRepository.UpdateHasMaterial(request.EventId, _eventRepository.GetMaterials(request.EventId).Any());
        }

        public List<DocumentDataModel> GetMaterials(GetEventRequest request)
        {
            // A null EventId is checked as event 0.
            CheckRights(request.EventId ?? 0, request.User, AccessType.Read);
            var ids = _eventRepository.GetMaterials(request.EventId.Value);
            return ids.Any() ? _documentService.GetDocuments(new DocumentRequest { Ids = ids, User = request.User }) : new List<DocumentDataModel>();
        }

        public EventAttending SaveAttending(EventAttending eventAttending, User user)
        {
            // The caller's own contact always wins over the one in the request, so users record
            // attendance only for themselves when they have a contact.
            eventAttending.ContactId = user.ContactId ?? eventAttending.ContactId;
            return _eventAttendingRepository.Save(eventAttending);
        }

        private Event CheckRights(long eventId, User user, AccessType accessType)
        {
            // A missing event gives NotFound, and an event the user may not use gives
            // AccessDenied. The loaded event is returned so that callers need no second read.
            var item = _eventRepository.Get(eventId) ?? throw new ApiException(ApiStatusCode.NotFound, $"Event not found {eventId}");
            if (!HasRights(item, user, accessType))
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {user?.Id} has no {accessType} rights to event {eventId}");

            return item;
        }

        private bool HasRights(Event item, User user, AccessType accessType)
        {
            if (user == null)
                return false;
            // The owner always has full rights, and rights on the calendar extend to all events in
            // it.
            if (item.Details.OwnerId == user.Id || _calendarService.HasRightsCalendar(item.Details.CalendarId, user, accessType))
                return true;

            // Participant access is checked only for contact entries and only against the user's
            // own contact.
            return user.ContactId != null && _eventRepository.GetParticipants(item.Details.Id)
                .Any(x => x.EntityType == EntityTypes.Contact && x.EntityId == user.ContactId && x.AccessType.HasRights(accessType));
        }

        /// <summary>
        /// One-time events that fall in the period, and the occurrences of the repeating ones.
        /// </summary>
        private List<Event> GetEvents(EventDataRequest request)
        {
            // Missing bounds mean an open range on that side.
            var start = request.StartDate ?? DateTime.MinValue;
            var end = request.EndDate ?? DateTime.MaxValue;
            var result = _eventRepository.Get(request)
                .Where(x => x.Details.Recurring == null && x.Date <= end && x.Date.AddSeconds(x.Details.DurationInSeconds) >= start)
                .ToList();

            // Rules without a start date are left out of expansion.
            var recurring = _eventRepository.GetRecurring(request).Where(x => x.Recurring?.StartDate != null).ToList();
            // Exceptions for all rules are loaded in one call and then shared out to each detail.
            var exceptions = _eventExceptionRepository.GetByRecurringIds(recurring.Select(x => x.Recurring.Id).ToList());
            foreach (var detail in recurring)
            {
                detail.Exceptions = exceptions.Where(x => x.FromRecurringId == detail.Recurring.Id).Select(Map).ToList();
                // An occurrence that began before the range and still runs into it is in the
                // range too, as a one-time event is.
                var interval = new EventDataRequest
                {
                    StartDate = start == DateTime.MinValue ? start : start.AddSeconds(-detail.DurationInSeconds),
                    EndDate = request.EndDate ?? start.AddYears(1)
                };
                result.AddRange(interval.GetEvents(detail).Where(x => x.Date <= end && x.Date.AddSeconds(x.Details.DurationInSeconds) >= start));
            }

            var timeZones = GetTimeZones();
            // Time-zone offsets are set on every result, for one-time events and occurrences
            // alike.
            result.ForEach(x => x.Details.SetTimezoneOffset(timeZones));
            return result;
        }

        private List<Contracts.Events.EventException> GetExceptions(long recurringId)
        {
            return _eventExceptionRepository.GetByRecurringIds(new List<long> { recurringId }).Select(Map).ToList();
        }

        private Dictionary<int, CalendarTimeZone> GetTimeZones()
        {
            // Time zones are grouped by id and the first one is kept, so duplicate ids do not make
            // ToDictionary throw.
            return _calendarService.GetTimeZones().GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());
        }

        private EventDataModel Map(Event item, bool withParticipants)
        {
            var model = item.Map();
            // Participants are loaded only when asked for and only when the detail is marked as
            // having some.
            if (withParticipants && item.Details.HasParticipant)
            {
                var participants = _eventRepository.GetParticipants(item.Details.Id);
                var contacts = _contactRepository.Get(participants.Where(x => x.EntityType == EntityTypes.Contact).Select(x => x.EntityId).ToList())
                    .ToDictionary(x => x.Id);
                var attendings = _eventAttendingRepository.GetByEvents(new List<long> { item.Details.Id }, null)
                    .GroupBy(x => x.ContactId).ToDictionary(x => x.Key, x => x.First().Type);
                model.Participants = participants.Select(x =>
                {
                    contacts.TryGetValue(x.EntityId, out var contact);
                    // Contact entries get their address-book details and attendance. Any other
                    // entry is given as a role with its access.
                    return x.EntityType == EntityTypes.Contact
                        ? new ParticipantModel
                        {
                            ContactId = x.EntityId,
                            AccessType = x.AccessType,
                            Email = contact?.Email,
                            Name = contact?.FullName,
                            Surname = contact?.Surname,
                            FirstName = contact?.FirstName,
                            MiddleName = contact?.MiddleName,
                            AttendingType = attendings.TryGetValue(x.EntityId, out var type) ? type : null
                        }
                        : new ParticipantModel { RoleId = x.EntityId, AccessType = x.AccessType };
                }).ToList();
            }

            return model;
        }

        /// <summary>
        /// Turns the stored exception into its contract form. The status is converted by its
        /// number.
        /// </summary>
        private static Contracts.Events.EventException Map(EventException item)
        {
            return new Contracts.Events.EventException
            {
                Id = item.Id,
                StartDate = item.StartDate,
                EndDate = item.EndDate,
                OwnerId = item.OwnerId,
                DetailId = item.DetailId,
                FromRecurringId = item.FromRecurringId,
                Status = (Contracts.Events.EventStatus)item.Status
            };
        }

        /// <summary>
        /// The category id is narrowed to int for the model.
        /// </summary>
        private static EventCategoryDataModel Map(EventCategory item)
        {
            return new EventCategoryDataModel
            {
                Id = (int)item.Id,
                Name = item.Name,
                Color = item.Color,
                Order = item.Order,
                IconId = item.IconId
            };
        }
    }
}
