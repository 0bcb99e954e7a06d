/*
 * Provides the signed-in user's calendar operations: listing, saving, deleting, clearing,
 * activating, reading events in a date range, listing time zones and setting the view period for
 * all calendars. Most of the work is delegated to ICalendarService. Activate goes to
 * ICalendarRepository, and events come from IEventService. Before events are read, the requested
 * calendar ids are narrowed to those the user may view. When no ids are given, every available
 * calendar is used instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Calendars;
using CalendarModel = TORTELIO.Storage.Server.Contracts.Entities.Calendar.CalendarModel;
using CalendarViewPeriod = TORTELIO.Storage.Server.Contracts.Entities.Calendar.CalendarViewPeriod;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [ApiController]
    [Route ("api/v1/[controller]")]
    public class CalendarsController : BaseController
    {

        /// <summary>
        /// Used only by Activate; every other action goes through the services.
        /// </summary>
        private readonly ICalendarRepository _calendarRepository;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IEventService _eventService;
        private readonly ICalendarService _calendarService;

        public CalendarsController(ICalendarRepository calendarRepository, IAccessRightsService accessRightsService,
            IEventService eventService, ICalendarService calendarService)
        {
            _calendarRepository = calendarRepository;
            _accessRightsService = accessRightsService;
            _eventService = eventService;
            _calendarService = calendarService;
        }

        [HttpGet]
        public IEnumerable<CalendarModel> Items ()
        {
            var data = _calendarService.GetCalendars (CurrentUser)
                .OrderBy(x=> (x.Type, x.Name));

            return data;
        }

        [HttpDelete]
        public IActionResult Delete (int id)
        {
            // The API context of the request is passed along with the id and user, and the
            // response is true whenever the service returns.
            _calendarService.DeleteCalendar(id, CurrentUser, Request.GetApiContext());
            return Ok (true);
        }

        [Route("Clear")]
        [HttpGet]
        public IActionResult Clear(int id)
        {
            // GetAvailableCalendars returns calendars keyed by id. An id that is not among them is
            // skipped silently, and the response is still true.
            var calendars = _calendarService.GetAvailableCalendars (CurrentUser);
            if (calendars.ContainsKey(id))
            {
                var calendar = calendars[id];
                _calendarService.Clear(calendar, CurrentUser, Request.GetApiContext());
            }


            return Ok(true);
        }


        [Route ("Save")]
        [HttpPost]
        public IActionResult Save ([FromBody]Contracts.Entities.Calendar.Calendar calendar)
        {
            if (calendar == null) return BadRequest ();
            // The response carries the calendar returned by the service, not the object that was
            // posted.
            calendar = _calendarService.Save (calendar, CurrentUser);
            return Ok (calendar);
        }

        [Route ("Activate")]
        [HttpPost]
        public IActionResult Activate ([FromBody] CalendarRequestData request)
        {


            // When FastAny finds no ids, the request gets 400 and no calendar is activated.
            if (!request.Ids.FastAny ()) return BadRequest ();


            _calendarRepository.Activate (request.Ids.ToList (), CurrentUser);
            return Ok ();
        }


        [Route("Events")]
        [HttpPost]
        public IEnumerable<Server.Services.Events.Entities.EventDataModel> Events ([FromBody] CalendarRequestData request)
        {
            var calendarIds = new List<long>();
            if (!request.Ids.FastAny())
            {
                // With no ids in the request, events are read from every calendar available to the
                // user.
                calendarIds = _calendarService.GetAvailableCalendars(CurrentUser).Keys.ToList();


            }
            else
            {
                // Requested ids without View rights are dropped without an error. For example,
                // with Ids [3, 7] and View rights only on 7, just [7] is queried. An id repeated
                // in the request is checked and added once for each time it appears.
                foreach (long calendarId in request.Ids.ToList())
                {
                    if (_calendarService.HasRightsCalendar(calendarId, CurrentIdentity.User, AccessType.View))
                    {
                        calendarIds.Add(calendarId);
                    }
                }
            }

            // The start and end dates are passed through as sent and may be null. The calendar
            // list may be empty if every requested id was filtered out.
            return _eventService.Get(new GetEventRequest
            {
                StartDate = request.StartDate,
                EndDate = request.EndDate,
                CalendarIds = calendarIds,
                User = CurrentIdentity.User
            });
        }

        [Route ("Timezones")]
        [HttpGet]
        public IActionResult GetTimezones ()
        {
            return Ok (_calendarService.GetTimeZones ());
        }

        [Route ("View")]
        [HttpPut]

        public IActionResult UpdateViewPeriod (CalendarViewPeriod viewPeriod)
        {
            // The one view period applies to every calendar of the current user, not to a single
            // calendar.
            _calendarService.UpdateAllCalendarsViewPeriod (CurrentUser, viewPeriod);
            return Ok ();
        }
    }

    /// <summary>
    /// Request body for Activate and Events. Ids selects calendars, and the nullable dates bound
    /// the Events range.
    /// </summary>
    public sealed class CalendarRequestData
    {
        public long[] Ids { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
