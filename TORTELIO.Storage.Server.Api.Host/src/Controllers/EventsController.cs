/*
 * HTTP endpoints under api/v1/Events for signed-in users. They save events and event exceptions,
 * read one event or a filtered list, and check whether contacts are busy. They also move an event
 * to another calendar or owner, delete events, attach or remove documents as materials, and manage
 * the caller's event categories. Each action takes the session's CurrentUser from BaseController
 * and passes it to IEventService or IEventParticipantActionService, which do the work. The
 * controller keeps no state beyond these two injected services. Saving a whole event goes through
 * the participant action service after mapping and validation, while the other actions call the
 * event service directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.Events;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Authorize on the class applies to every action, so none of these routes can be reached
    /// without a signed-in user.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class EventsController : BaseController
    {
        private readonly IEventService _eventService;
        private readonly IEventParticipantActionService _participantActionService;

        public EventsController(IEventService eventService, IEventParticipantActionService participantActionService)
        {
            _eventService = eventService;
            _participantActionService = participantActionService;
        }

        [HttpPost]
        [Route("Save")]
        public IActionResult Save([FromBody] EventDataModel request)
        {
            // The null check comes first because MapEvent reads the request's fields.
            if (request == null)
            {
                return BadRequest("Request is null");
            }

            // The event is mapped and validated before anything is saved; an invalid event returns
            // the whole validation tuple as the 400 body.
            var e = EventHelpers.MapEvent(request, CurrentUser.Id);

            var validationResult = e.Validate();
            if (!validationResult.Item1)
            {
                return BadRequest(validationResult);
            }

            // CurrentUser is sent twice, inside the request and as the second argument, and
            // SaveType from the body is passed through unchanged.
            var result = _participantActionService.SaveEvent(new SaveEventRequest
            {
                Event = e, User = CurrentUser, SaveType = request.SaveType
            }, CurrentUser);

            return Ok(result);
        }

        [HttpPost]
        [Route("AddException")]
        public IActionResult Save([FromBody] EventExceptionModel request)
        {
            // Unlike the other save, a null body is not checked here and would fail on this line.
            if (request.EventId <= 0)
            {
                // Only positive event ids reach the service; for example, 0 or -3 gets a 400 with
                // this message.
                return BadRequest("Event can not be less or equal zero");
            }

            var result = _eventService.Save(request, CurrentUser);

            if (result == null)
            {
                // A null result is answered with an empty response object so the client always
                // gets a body.
                return Ok(new EmptyResponse());
            }

            return Ok(result);
        }

        [HttpGet]
        [Route("")]
        public EventDataModel Single(long id, DateTime? date = null)
        {
            // Get returns a list even when one id is asked for.
            var list = _eventService.Get(new GetEventRequest
            {
                EventId = id, User = CurrentUser, StartDate = date.ToUniversalTime()
            });
            // Only the first item is sent back. An empty list gives null, which ASP.NET Core
            // answers as 204 No Content by default.
            return list.FirstOrDefault();
        }

        [HttpGet]
        [Route("IsBusy")]
        public IActionResult IsBusy(long contactId, DateTime startDate, DateTime endDate)
        {
            // The GET form wraps one contact into the POST body shape and calls the other
            // overload, so both routes share one check. For example, contactId 5 becomes
            // ContactIds [5] with the same dates.
            return IsBusy(new IsBusyRequest
            {
                ContactIds = new List<long> { contactId }, EndDate = endDate, StartDate = startDate
            });
        }

        [HttpPost]
        [Route("IsBusy")]
        public IActionResult IsBusy([FromBody] IsBusyRequest request)
        {
            // Unlike the other null checks here, this 400 carries no message.
            if (request == null) return BadRequest();

            // The user is always set from the session, overriding any value in the body.
            request.User = CurrentUser;

            var result = _eventService.CheckIsBusy(request);

            return Ok(result);
        }

        [HttpPut]
        [Route("ChangeCalendar")]
        public IActionResult ChangeCalendar([FromQuery]long id, [FromQuery]long calendarId)
        {
             // The event id is the second argument and the target calendar the first. The action
             // answers true whenever the service returns without throwing.
             _eventService.ChangeCalendar(calendarId, id, CurrentUser);
             return Ok(true);
        }
        
        [HttpPut]
        [Route("ChangeOwner")]
        public IActionResult ChangeOwner([FromQuery]long id, [FromQuery]long userId)
        {
            // The userId from the query is the new owner and goes first; the event id goes second.
            // As with ChangeCalendar, true means only that no exception was thrown.
            _eventService.ChangeOwner(userId, id, CurrentUser);
            return Ok(true);
        }

        [HttpDelete]
        [Route("")]
        public bool Delete(long id)
        {
            // The API context built from the incoming request is passed along with the user. The
            // action returns a plain bool, not an IActionResult.
            _eventService.Delete(id, CurrentUser, Request.GetApiContext());
            return true;
        }

        [HttpPost]
        [Route("")]
        public IActionResult Get([FromBody]GetEventRequestData request)
        {
            if(request == null) return BadRequest("Null or empty request");

            // Only the listed filter and paging fields are copied from the body, and the user
            // always comes from the session.
            var req = new GetEventRequest
            {
                User = CurrentUser,
                StartDate = request.StartDate,
                EndDate = request.EndDate,
                CalendarIds = request.CalendarIds,
                Query = request.Query,
                Offset = request.Offset,
                Count = request.Count,
                Order = request.Order,
            };

            return Ok(_eventService.Get(req));
        }
        
        [HttpGet]
        [Route("Materials")]
        public IActionResult GetMaterials(long id)
        {
            // No check is made on id here; the event id and user go straight into the request.
            var list = _eventService.GetMaterials(new GetEventRequest
            {
                User = CurrentUser,
                EventId = id
            });
            
            return Ok(list);
        }

        [HttpPost]
        [Route("AddMaterial")]
        public IActionResult AddMaterial([FromBody] AddEventMaterialRequestData request)
        {
            // Both an event id and at least one document id are needed; otherwise a 400 with no
            // message is returned.
            if (!request.EventId.HasValue || !request.DocumentIds.FastAny())
            {
                return BadRequest();
            }

            // Materials are added one document at a time, so a failure partway leaves the earlier
            // documents attached.
            foreach(var id in request.DocumentIds)
            {
                // A fresh request is built for each document, and only DocumentId differs between
                // calls.
                _eventService.AddMaterial(new AddEventMaterialModelRequest
                {
                    EventId = request.EventId.Value,
                    User = CurrentUser,
                    DocumentId = id
                });
            }

            return Ok();
        }
        
        [HttpPost]
        [Route("DeleteMaterial")]
        public IActionResult DeleteMaterial([FromBody] AddEventMaterialRequestData request)
        {
            // Removal reuses the add request type and the same check, so the two endpoints accept
            // identical bodies.
            if (!request.EventId.HasValue || !request.DocumentIds.FastAny())
            {
                return BadRequest();
            }
            
            // Removal goes one document at a time like adding, with the same partial result on
            // failure.
            foreach(var id in request.DocumentIds)
            {
                _eventService.RemoveMaterial(new AddEventMaterialModelRequest
                {
                    EventId = request.EventId.Value,
                    User = CurrentUser,
                    DocumentId = id
                });
            }
            
            return Ok();
        }

        #region categories

        [HttpGet]
        [Route("Categories")]
        public IEnumerable<EventCategoryDataModel> GetCategories()
        {
            // Only the user is set, so the service decides which categories the caller sees. Its
            // result is returned as the body as is.
            return _eventService.GetCategories(new GetEventRequest
            {
                User = CurrentUser
            });
        }

        [HttpPost]
        [Route("Categories")]
        public IActionResult CreateCategory([FromBody] EventCategoryDataModel request)
        {
            // UserId comes from the session, so categories are always saved for the caller. The
            // request Id is passed on, so one endpoint serves both creating and updating.
            var eventCategory = new EventCategory
            {
                Color = request.Color,
                IconId = request.IconId,
                Id = request.Id,
                Name = request.Name,
                Order = request.Order,
                UserId = CurrentUser.Id
            };
            return Ok(_eventService.SaveCategory(eventCategory));
        }

        [HttpDelete]
        [Route("Categories")]
        public IActionResult DeleteCategory(long id)
        {
            // The user goes along with the id. The answer is an empty 200 unless the service
            // throws.
            _eventService.DeleteCategory(id, CurrentUser);
            return Ok();
        }

        [HttpPut]
        [Route("DefaultCategories")]
        public IActionResult CreateDefaultCategories()
        {
            // The DefaultCategories route gives CopyPattern nothing but the current user and
            // returns an empty 200.
            _eventService.CopyPattern(CurrentUser);
            return Ok();
        }

        #endregion
    }
}
