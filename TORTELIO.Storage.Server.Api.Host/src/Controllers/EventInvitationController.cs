/*
 * Exposes authorized endpoints under api/v1/event-invitation to read an event's details by message
 * id and to answer an invitation by accepting, declining, marking tentative or countering. Each
 * answer endpoint first checks that the current user has a contact id. Without one it returns 400
 * and the service is never called. Otherwise it hands the user and the message id to the
 * invitation service and returns 200 with an empty body. Reading details skips the contact id
 * check and returns whatever the service builds for that user.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Services.Events;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/event-invitation")]
    public class EventInvitationController : BaseController
    {
        private readonly IEventInvitationService _eventInvitationService;

        public EventInvitationController(IEventInvitationService eventInvitationService)
        {
            _eventInvitationService = eventInvitationService;
        }
        
        /// <summary>
        /// The int constraint means a non-numeric message id does not match this route, so such a
        /// request never reaches the method.
        /// </summary>
        [HttpGet("event/{message-id:int}" )]
        public ActionResult<EventDetail> GetEventDetails([FromRoute(Name = "message-id")]int messageId)
        {
            return Ok(_eventInvitationService.GetEventDetail(messageId, CurrentUser));
        }
        
        [HttpPut("accept/{message-id:int}" )]
        public IActionResult Accept([FromRoute(Name = "message-id")]int messageId)
        {
            if (CurrentUser.ContactId.HasValue)
            {
                _eventInvitationService.Accept(CurrentUser, messageId);
                return Ok();   
            }

            return BadRequest();
        }
        
        [HttpPut("decline/{message-id:int}")]
        public IActionResult Decline([FromRoute(Name = "message-id")]int messageId)
        {
            if (CurrentUser.ContactId.HasValue)
            {
                _eventInvitationService.Decline(CurrentUser, messageId);
                return Ok();   
            }

            return BadRequest();
        }
        
        [HttpPut("tentative/{message-id:int}")]
        public IActionResult Tentative([FromRoute(Name = "message-id")]int messageId)
        {
            if (CurrentUser.ContactId.HasValue)
            {
                _eventInvitationService.Tentative(CurrentUser, messageId);
                return Ok();   
            }

            return BadRequest();
        }

        /// <summary>
        /// Counter also forwards the request body unchanged to the service. Like the other answers,
        /// nothing the service produces is returned to the caller.
        /// </summary>
        [HttpPut("counter/{message-id:int}")]
        public IActionResult Counter([FromRoute(Name = "message-id")]int messageId, [FromBody]EventCounterData data)
        {
            if (CurrentUser.ContactId.HasValue)
            {
                _eventInvitationService.Counter(CurrentUser, messageId, data);
                return Ok();
            }

            return BadRequest();
        }
    }
}
