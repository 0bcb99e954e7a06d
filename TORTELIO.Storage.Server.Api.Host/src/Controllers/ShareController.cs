/*
 * Lets signed-in users view, grant and withdraw access to an entity identified by its type and id.
 * Each action is handed to ISharedService together with CurrentUser. Only Get checks rights here,
 * answering 406 when HasRights is false; the other actions pass the caller on without a check of
 * their own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ShareController : BaseController
    {
        private readonly ISharedService _sharedService;

        public ShareController(ISharedService sharedService)
        {
            _sharedService = sharedService;
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get( EntityTypes entityType, long entityId)
        {
            var rightsAccess = _sharedService.HasRights(entityType, entityId, CurrentUser);
            if (!rightsAccess)
                return StatusCode(406);

            return Ok(_sharedService.CheckAccessRightResponse(entityType, entityId, CurrentUser));
        }
	
        [HttpGet]
        [Route("Access")]
        public IActionResult GetAccess(EntityTypes entityType, long entityId)
        {
            var user = CurrentUser;
            var response  = _sharedService.GetAccess(entityType, entityId, user);
			
            return Ok(response);
        }
		
        [HttpDelete]
        [Route("Delete")]
        public IActionResult Delete(EntityTypes entityType, long entityId, long? userId = null, long? roleId = null)
        {
            // userId and roleId are optional and passed through as null when absent.
            _sharedService.Delete(CurrentUser, entityType, entityId, userId, roleId);
            return Ok();
        }

        [HttpPut]
        [Route("UnShare")]
        public IActionResult UnShare(EntityTypes entityType, long entityId)
        {
            _sharedService.UnShare(CurrentUser, entityType, entityId);
            return Ok();
        }

        [Route("")]
        [HttpPost]
        public IActionResult Share([FromBody] ShareEntityRequest request)
        {
            if (request == null)
            {
                return BadRequest("Request can not be null");
            }

            var user = CurrentUser;
            // Overwrites any user in the body with the caller, so the share is always made in the
            // caller's name.
            request.User = user;

            // The API context built from the HTTP request is passed along with the request.
            _sharedService.ShareEntity(request, Request.GetApiContext());
            // Returns the request object itself, including the user set above.
            return Ok(request);
        }      
    }
}
