/*
 * Exposes authorized endpoints to save, list and delete attendance records for events, using the
 * event service for rights checks and the attending repository for storage. Every action first
 * requires the current user to have a contact id and returns 400 when there is none. Save and Get
 * then require read rights on the event and answer with status 406 when those are missing. Delete
 * checks no event rights; it passes the caller's contact id to the repository along with the
 * record id.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Events;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class EventParticipantsController : BaseController
    {
        private readonly IEventService _eventService;
        private readonly IEventAttendingRepository _attendingRepository;

        public EventParticipantsController(IEventService eventService, IEventAttendingRepository attendingRepository)
        {
            _eventService = eventService;
            _attendingRepository = attendingRepository;
        }
        
        [HttpPost]
        [Route("Apply")]
        public ActionResult<EventAttending> Save([FromBody]EventAttending request, [FromServices]IEventParticipantActionService participantActionService)
        {
            // The null check comes first because the next steps write to and read from fields of
            // the request.
            if(request == null) return BadRequest("Request can not be null");

            if (!CurrentUser.ContactId.HasValue)
            {
                return BadRequest("Can not apply");
            }
            // Any contact id the client sent is replaced with the caller's own before the rights
            // check and the save.
            request.ContactId = CurrentUser.ContactId.Value;
            
            if (!_eventService.HasRights(request.EventId, CurrentUser, AccessType.Read))
            {
                return StatusCode(406, "User does not have access rights");
            }

            var result = participantActionService.SaveAttending(request, CurrentUser);

            return Ok(result);
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(long eventId)
        {
            if (!CurrentUser.ContactId.HasValue)
            {
                return BadRequest("Can not apply");
            }
            
            if (!_eventService.HasRights(eventId, CurrentUser, AccessType.Read))
            {
                return StatusCode(406, "User does not have access rights");
            }
            
            // The single event id is wrapped in a list to fit the repository's batch query, and
            // the second argument is passed as null.
            var attendings = _attendingRepository.GetByEvents(new List<long> { eventId }, null);

            return Ok(attendings);
        }

        [HttpDelete]
        [Route("Delete")]
        public IActionResult Delete(long id)
        {
            if (!CurrentUser.ContactId.HasValue)
            {
                return BadRequest("Can not apply");
            }
            
            // The result is 200 whenever the repository call returns without throwing, whether or
            // not a record was removed.
            _attendingRepository.Delete(id, CurrentUser.ContactId.Value);
            return Ok();
        }
    }
}
