/*
 * Manages a user's calendars, including listing, creating, saving, sharing, clearing and deleting
 * them, on top of the calendar and event repositories. Every read from the data layer passes
 * through the private Map pair, which copies fields and casts the enums by number between the
 * storage and contract calendar types. Rights are settled by HasRightsCalendar: the owner always
 * passes, and anyone else is checked by the access rights service. Save fills in the CustomerId,
 * OwnerId, Uid and CalDAV Url, and AddMainCalendar, ShareEntity and GetCalendars all rely on it.
 * Deleting goes through Clear, which logs the action, removes event material files and access
 * rights, and then empties the calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Helpers;
using CalDav.Server.Contracts;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.CalDav;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.Users;
using CalendarModel = TORTELIO.Storage.Server.Contracts.Entities.Calendar.CalendarModel;
using CalendarType = TORTELIO.Storage.Server.Contracts.Entities.Calendar.CalendarType;
using CalendarViewPeriod = TORTELIO.Storage.Server.Contracts.Entities.Calendar.CalendarViewPeriod;
using CalendarStatus = TORTELIO.Storage.Server.Contracts.Entities.Calendar.CalendarStatus;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// Holds no per-request state apart from _timeZones, so one instance can serve calls for
    /// different users.
    /// </summary>
    public sealed class CalendarService : ICalendarService
    {
        private readonly IEventRepository _eventRepository;
        private readonly IUserService _userService;
        private readonly IFileService _fileService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserActionService _userActionService;
        private readonly ICalendarRepository _calendarRepository;
        private readonly IAccessRightsService _accessRightsService;

        //base api calendars url
        private readonly string _apiUrl;

        /// <summary>
        /// Set only by GetTimeZones, which replaces it with the list it builds on each call.
        /// </summary>
        private List<CalendarTimeZone> _timeZones;

        /// <summary>
        /// Reads the API base URL once here, so a later change to that setting reaches only new
        /// instances. Each construction also registers the time zone names with DavHelper again.
        /// </summary>
        public CalendarService(
            IEventRepository eventRepository,
            IUserService userService,
            IFileService fileService,
            IMessageSettingsService messageSettingsService,
            IUserActionService userActionService,
            ICalendarRepository calendarRepository,
            IAccessRightsService accessRightsService)
        {
            _eventRepository = eventRepository;
            _userService = userService;
            _fileService = fileService;
            _messageSettingsService = messageSettingsService;
            _userActionService = userActionService;
            _calendarRepository = calendarRepository;
            _accessRightsService = accessRightsService;
            // Every CalDAV Url built by Save and GetCalendars is this value followed by
            // "/v1/caldav/" and the calendar Uid.
            _apiUrl = _messageSettingsService.Get(MessageKeys.ApiUrl);
            AddTimeZones();
        }

        /// <summary>
        /// Registers a fixed set of zone names, each with its integer value, in DavHelper's static
        /// registry. Each name is entered once with a Standard Time suffix and once with a plain
        /// Time suffix.
        /// </summary>
        private static void AddTimeZones()
        {
            // Any exception is swallowed, and because the loop sits inside the try, a failure on
            // one entry also skips every entry after it without a sign to the caller.
            try
            {
                var zones = new Dictionary<string, int>
                {
                    { "Kaliningrad Standard Time", 120 },
                    { "North Asia Standard Time", 420 },
                    { "Ekaterinburg Standard Time", 300 },
                    { "North Asia East Standard Time", 480 },
                    { "North Central Asia Standard Time", 360 },
                    { "Yakutsk Standard Time", 540 },
                    { "Omsk Standard Time", 360 },
                    { "Ufa Standard Time", 300 },
                    { "Samara Standard Time", 240 },
                    { "Krasnoyarsk Standard Time", 420 },
                    { "Irkutsk Standard Time", 480 },
                    { "Vladivostok Standard Time", 600 },
                    { "Novosibirsk Standard Time", 360 },
                    { "Kamchatka Standard Time", 600 },
                    { "Magadan Standard Time", 660 },
                    { "Moscow Standard Time", 180 },
                    { "Kazan Standard Time", 180 },
                    { "Anadyr Standard Time", 720 },
                    { "Sakhalin  Standard Time", 660 },
                    { "Eastern European Time", 120},
                    { "Yakutsk Time", 540 },
                    { "Omsk Time", 360 },
                    { "Ufa Time", 300 },
                    { "Samara Time", 240 },
                    { "Krasnoyarsk Time", 420 },
                    { "Irkutsk Time", 480 },
                    { "Vladivostok Time", 600 },
                    { "Novosibirsk Time", 360 },
                    { "Kamchatka Time", 600 },
                    { "Magadan Time", 660 },
                    { "Moscow Time", 180 },
                    { "Kazan Time", 180 },
                    { "Kaliningrad Time", 120 },
                    { "Anadyr Time", 720 },
                    { "Sakhalin Time", 660 },
                    { "Eastern Time", 120 }
                };

                foreach (var zone in zones)
                    DavHelper.AddTimeZone(zone.Key, zone.Value);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Throws NotFoundError for an unknown id rather than returning false, so callers can tell
        /// a missing calendar from missing rights.
        /// </summary>
        public bool HasRightsCalendar(long calendarId, User user, AccessType accessType)
        {
            var calendar = _calendarRepository.Get(calendarId);
            if (calendar == null)
            {
                throw new ApiException(ApiStatusCode.NotFoundError, $"Calendar not found {calendarId}");
            }

            return HasRightsCalendar(Map(calendar), user, accessType);
        }

        /// <summary>
        /// The owner gets every access type without a lookup. For anyone else, the access rights
        /// service decides for this calendar id under the Calendar entity type.
        /// </summary>
        public bool HasRightsCalendar(Contracts.Entities.Calendar.Calendar calendar, User user, AccessType accessType)
        {
            if (calendar.OwnerId == user.Id)
            {
                return true;
            }

            return _accessRightsService.HasRights(calendar.Id, user, EntityTypes.Calendar, accessType);
        }

        /// <summary>
        /// Converts each repository offset string of the form hours:minutes into UtcOffsetMinutes,
        /// then picks the first DavHelper tzid that matches those minutes.
        /// </summary>
        public List<CalendarTimeZone> GetTimeZones()
        {
            var timeZones = _calendarRepository.GetTimeZones();
            foreach (var calendarTimeZone in timeZones)
            {
                // A string without a colon splits into one part, so UtcOffsetMinutes keeps
                // whatever value the repository returned.
                var val = calendarTimeZone.UtcOffset.Split(":");
                if (val.Length > 1)
                {
                    // Value in minutes
                    calendarTimeZone.UtcOffsetMinutes = int.Parse(val[0]) * 60;
                    
                    var minutes = val[1];
                    // The minutes follow the sign of the hours. For "-03:30", -3*60 = -180, then
                    // 30 is subtracted to give -210. For "+05:30", 300 + 30 = 330.
                    if (calendarTimeZone.UtcOffsetMinutes < 0)
                    {
                        calendarTimeZone.UtcOffsetMinutes -= int.Parse(minutes);
                    }
                    else
                    {
                        calendarTimeZone.UtcOffsetMinutes += int.Parse(minutes);
                    }
                }

                // FirstOrDefault leaves TzIdName null when no registered zone has this offset.
                calendarTimeZone.TzIdName = DavHelper.GetTzidByOffset(calendarTimeZone.UtcOffsetMinutes).FirstOrDefault();
            }

            _timeZones = timeZones;
            return _timeZones;
        }

        /// <summary>
        /// Only calendars visible to the user are looked at, so an unknown or hidden id does
        /// nothing and raises no error.
        /// </summary>
        public void DeleteCalendar(long id, User user, ApiContext context)
        {
            var calendars = GetAvailableCalendars(user);

            if (calendars.ContainsKey(id))
            {
                var calendar = calendars[id];

                // Users with full access have the calendar emptied. A Main calendar keeps its row
                // and ends up empty, while any other type is removed completely.
                if (HasRightsCalendar(calendar, user, AccessType.FullAccess))
                {
                    // Delete messages and files
                    Clear(calendar, user, context);

                    if (calendar.Type != CalendarType.Main)
                    {
                        _calendarRepository.Delete(id);
                    }
                }
                else
                {
                    // A user without full access only has the calendar marked InActive through
                    // UpdateStatus, and the user is passed along with the id list.
                    _calendarRepository.UpdateStatus(new List<long> { id }, user, Dal.Calendars.CalendarStatus.InActive);
                }
            }
        }

        /// <summary>
        /// Returns silently without DeleteRecords rights. The order matters: the action is logged
        /// first, material files are deleted while the events can still be read, and the events are
        /// cleared last.
        /// </summary>
        public void Clear(Contracts.Entities.Calendar.Calendar calendar, User user, ApiContext context)
        {
            if (!HasRightsCalendar(calendar, user, AccessType.DeleteRecords)) return;

            // The log stores the calendar's id, name, short name and the request context, so the
            // record still holds them after the calendar is gone.
            _userActionService.Save(new List<UserActionData>
            {
                new UserActionData{
                    Date = DateTime.UtcNow,
                    Description = $"Calendar deleted by user {user.Login}",
                    EntityType = EntityTypes.Calendar,
                    UserId = user.Id,
                    Type = UserActionType.Delete,
                    Obj = new DeleteCalendarUserActionJson
                    {
                        Id = calendar.Id,
                        Name = calendar.Name,
                        ShortName = calendar.ShortName,
                        Context = context
                    }
                }
            });

            var events = _eventRepository.Get(new EventDataRequest { CalendarIds = new List<long> { calendar.Id } });
            foreach (var calendarEvent in events)
            {
                // Materials are fetched only for events flagged with HasMaterials, and the file
                // service is called only when that list has items.
                if (calendarEvent.Details.HasMaterials)
                {
                    var materials = _eventRepository.GetMaterials(calendarEvent.Id);
                    if (materials.FastAny())
                    {
                        _fileService.Delete(materials, true);
                    }
                }
            }

            var userIdsRemoved = events.Select(x => x.Id).ToList();
            _accessRightsService.DeleteEntityAccessRights(EntityTypes.ToDo, userIdsRemoved);

            _eventRepository.ClearCalendar(calendar.Id);
        }

        /// <summary>
        /// Returns without any effect when either list is null or empty. Otherwise only the first
        /// calendar id and the first user id are used.
        /// </summary>
        public void ShareEntity(ShareEntityRequest request)
        {
            var userIds = request.UserIds;
            var ids = request.Ids;  // Calendar Ids

            if (ids == null) return;
            if (!ids.Any()) return;
            if (userIds == null) return;
            if (!userIds.Any()) return;

            var firstId = request.Ids.FirstOrDefault();
            var calendar = _calendarRepository.Get(firstId);

            var currentUserId = request.UserIds.FirstOrDefault();
            // FirstOrDefault on a non-empty list returns its first element, so this throws only
            // when the first user id is 0.
            if (currentUserId == 0) throw new ApiException(ApiStatusCode.BadRequest, "No user ids in request");
            
            var currentUser = _userService.Get(currentUserId);
            if (currentUser == null) throw new ApiException(ApiStatusCode.NotFoundError, $"User id not found: {currentUserId}");

            // Save overwrites OwnerId, so the calendar is written back owned by the first user in
            // the request.
            Save(Map(calendar), currentUser);
        }

        /// <summary>
        /// Returns null when no calendar has this uid, because Map passes null through.
        /// </summary>
        public Contracts.Entities.Calendar.Calendar Get(string uid)
        {
            return Map(_calendarRepository.Get(uid));
        }

        /// <summary>
        /// The result is keyed by calendar id, so if the repository returns the same id twice, the
        /// later copy replaces the earlier one.
        /// </summary>
        public Dictionary<long, Contracts.Entities.Calendar.Calendar> GetAvailableCalendars(User user)
        {
            var calendars = _calendarRepository.Get(user);
            var result = new Dictionary<long, Contracts.Entities.Calendar.Calendar>(calendars.Count);

            foreach (var c in calendars.Select(Map))
            {
                // Another user's main calendar is shown as ForeignMain. Map creates fresh objects,
                // so this relabelling changes only the returned copies, not stored data.
                if (c.Type == CalendarType.Main && c.OwnerId != user.Id)
                {
                    c.Type = CalendarType.ForeignMain;
                }

                result[c.Id] = c;
            }

            return result;
        }

        /// <summary>
        /// Because of that relabelling, asking for Main returns only the user's own main calendar.
        /// </summary>
        public List<Contracts.Entities.Calendar.Calendar> GetByType(User user, CalendarType type)
        {
            return GetAvailableCalendars(user).Values.Where(x => x.Type == type).ToList();
        }

        /// <summary>
        /// Changes the passed calendar in place and returns the same object, now filled with Id,
        /// Uid and Url from storage.
        /// </summary>
        public Contracts.Entities.Calendar.Calendar Save(Contracts.Entities.Calendar.Calendar calendar, User user)
        {
            if (calendar.CustomerId == 0)
            {
                calendar.CustomerId = user.CustomerId;
            }

            // OwnerId is always set to the saving user, whatever the incoming value was.
            calendar.OwnerId = user.Id;

            if (calendar.Type == CalendarType.ForeignMain || calendar.Type == CalendarType.Main)
            {
                if (calendar.OwnerId != user.Id)
                {
                    var shortName = user.Contact.GetShortName();
                    calendar.Name = shortName;
                    calendar.ShortName = shortName;
                }
            }

            // A short name longer than 50 characters is replaced by the result of
            // StringHelper.GenerateKey. Names of 50 characters or fewer are kept as they are.
            if (!string.IsNullOrWhiteSpace(calendar.ShortName) && calendar.ShortName.Length > 50)
            {
                calendar.ShortName = Contracts.Helpers.StringHelper.GenerateKey(calendar.ShortName);
            }

            var saved = _calendarRepository.Save(Map(calendar));
            calendar.Id = saved.Id;
            calendar.Uid = saved.Uid;

            // When the save result has no Uid, the calendar is read again by its new id to get the
            // one storage assigned.
            if (calendar.Uid.IsNullOrEmpty())
            {
                calendar.Uid = _calendarRepository.Get(calendar.Id).Uid;
            }

            calendar.Url = _apiUrl + "/v1/caldav/" + calendar.Uid;

            return calendar;
        }

        /// <summary>
        /// Makes sure every user has a main calendar of their own. It creates one when no visible
        /// calendar is still labelled Main, since foreign ones are already relabelled.
        /// </summary>
        public List<CalendarModel> GetCalendars(User user)
        {
            var calendars = GetAvailableCalendars(user);

            if (calendars.Values.All(x => x.Type != CalendarType.Main))
            {
                var mainCalendar = AddMainCalendar(user);

                calendars.Add(mainCalendar.Id, mainCalendar);
            }

            var ownerIds = calendars.Values.Where(calendar => calendar.OwnerId != user.Id).Select(x => x.OwnerId).Distinct().ToList();
            var users = _userService.GetByIds(ownerIds).ToDictionary(x => x.Id);

            var accessRights = _accessRightsService.GetRights(calendars.Keys.ToList(), user, EntityTypes.Calendar);

            var calendarModels = new List<CalendarModel>();

            foreach (var calendar in calendars.Values)
            {
                // The owner defaults to FullAccess and others to ReadOnly. An explicit right
                // stored for the calendar replaces either default.
                var accessType = calendar.OwnerId == user.Id ? AccessType.FullAccess : AccessType.ReadOnly;
                if (accessRights.ContainsKey(calendar.Id))
                {
                    accessType = accessRights[calendar.Id].Type;
                }

                // Older calendars without a Uid get a new GUID here, and it is saved at once, so
                // their CalDAV Url stays the same on later calls.
                if (string.IsNullOrEmpty(calendar.Uid))
                {
                    calendar.Uid = Guid.NewGuid().ToString();
                    _calendarRepository.UpdateUid(calendar.Id, calendar.Uid);
                }

                calendarModels.Add(new CalendarModel
                {
                    Id = calendar.Id,
                    Name = calendar.Name,
                    ShortName = calendar.ShortName,
                    ImageId = calendar.ImageId,
                    Color = calendar.Color,
                    BackColor = calendar.BackColor,
                    CustomerId = calendar.CustomerId,
                    OwnerId = calendar.OwnerId,
                    Type = calendar.Type,
                    Status = calendar.Status,
                    AccessType = accessType,
                    Uid = calendar.Uid,
                    Url = _apiUrl + "/v1/caldav/" + calendar.Uid,
                    ViewPeriod = calendar.ViewPeriod,
                    TimezoneId = calendar.TimezoneId
                });
            }

            return calendarModels;
        }

        /// <summary>
        /// The full contact name fills both Name and ShortName, and Save shortens ShortName when it
        /// is longer than 50 characters. The object returned has the Id, Uid and Url that Save
        /// filled in.
        /// </summary>
        public Contracts.Entities.Calendar.Calendar AddMainCalendar(User currentUser)
        {
            var calendar = new Contracts.Entities.Calendar.Calendar
            {
                CustomerId = currentUser.CustomerId,
                Name = currentUser.Contact.FullName,
                ShortName = currentUser.Contact.FullName,
                OwnerId = currentUser.Id,
                Color = "#74C0FC",
                Type = CalendarType.Main,
                Status = CalendarStatus.Active,
                BackColor = "#74C0FC",
                ViewPeriod = CalendarViewPeriod.Day
            };
            
            Save(calendar, currentUser);
            
            return calendar;
        }

        /// <summary>
        /// Passes the enum's numeric value, so the stored values depend on how CalendarViewPeriod
        /// is numbered.
        /// </summary>
        public void UpdateAllCalendarsViewPeriod(User user, CalendarViewPeriod viewPeriod)
        {
            _calendarRepository.UpdateAllViewPeriods(user.Id, (int)viewPeriod);
        }

        public Contracts.Entities.Calendar.Calendar GetMain(User user)
        {
            return Map(_calendarRepository.GetMain(user));
        }
        
        public List<Contracts.Entities.Calendar.Calendar> GetByIds(IEnumerable<long> ids)
        {
            return _calendarRepository.Get(ids.ToList()).Select(Map).ToList();
        }

        /// <summary>
        /// Returns null for a null row. The enums are cast by number, so the storage and contract
        /// enums must keep matching numeric values.
        /// </summary>
        static Contracts.Entities.Calendar.Calendar Map(Dal.Calendars.Calendar calendar)
        {
            return calendar == null ? null : new Contracts.Entities.Calendar.Calendar
            {
                Id = calendar.Id, Name = calendar.Name, ShortName = calendar.ShortName, ImageId = calendar.ImageId,
                Color = calendar.Color, BackColor = calendar.BackColor, CustomerId = calendar.CustomerId,
                OwnerId = calendar.OwnerId, Type = (CalendarType)calendar.Type, Status = (CalendarStatus)calendar.Status,
                Uid = calendar.Uid, TimezoneId = calendar.TimezoneId, ViewPeriod = (CalendarViewPeriod)calendar.ViewPeriod
            };
        }

        /// <summary>
        /// Unlike the reverse mapping, this one has no null check and dereferences the calendar
        /// directly.
        /// </summary>
        static Dal.Calendars.Calendar Map(Contracts.Entities.Calendar.Calendar calendar)
        {
            return new Dal.Calendars.Calendar
            {
                Id = calendar.Id, Name = calendar.Name, ShortName = calendar.ShortName, ImageId = calendar.ImageId,
                Color = calendar.Color, BackColor = calendar.BackColor, CustomerId = calendar.CustomerId,
                OwnerId = calendar.OwnerId, Type = (Dal.Calendars.CalendarType)calendar.Type,
                Status = (Dal.Calendars.CalendarStatus)calendar.Status, Uid = calendar.Uid,
                TimezoneId = calendar.TimezoneId, ViewPeriod = (Dal.Calendars.CalendarViewPeriod)calendar.ViewPeriod
            };
        }
    }
}
