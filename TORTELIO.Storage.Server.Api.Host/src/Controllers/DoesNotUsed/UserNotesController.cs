/*
 * Reads and writes the free-text note attached to a user under api/v2/UserNotes. Both actions load
 * the target user first and answer 400 when it does not exist. They allow the call only for the
 * user themself or for someone for whom CurrentUser.IsAdmin returns true for the target's
 * customer; anyone else gets AccessDeniedException.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Models.V2.UserNotes;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserNotes;
using TORTELIO.Storage.Server.Dal.UserNotes.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Obsolete("Delete", true)]
	[Authorize]
	[Route("api/v2/[controller]")]
    public class UserNotesController : V2.BaseControllerV2Disabled
    {
		private readonly IUserNotesRepository _userNotesRepository;
		private readonly IUserRepository _userRepository;
		
        public UserNotesController(IUserNotesRepository userNotesRepository, IUserRepository userRepository)
        {
			_userNotesRepository = userNotesRepository;
			_userRepository = userRepository;
		}

		[HttpGet]
		[Route("Get")]
		public IActionResult Get([FromQuery]long userId)
        {
			var user = _userRepository.Get(userId);
			if (user == null)
				return BadRequest();
			if (userId != CurrentUser.Id && !CurrentUser.IsAdmin(user.CustomerId))
				throw new AccessDeniedException("Forbidden");
			var item = _userNotesRepository.Get(userId);
			// A user without a stored note gets an empty string rather than null.
			return Ok(item?.Note ?? string.Empty);
		}

		[HttpPost]
		[Route("Update")]
		public IActionResult Update([FromBody]UpdateNoteRequest request)
        {
			var user = _userRepository.Get(request.UserId);
			if (user == null)
				return BadRequest();
			if (request.UserId != CurrentUser.Id && !CurrentUser.IsAdmin(user.CustomerId))
				throw new AccessDeniedException("Forbidden");

			// The note is written for request.UserId, the id that passed the access check above.
			_userNotesRepository.Update(new UserNote {
				UserId = request.UserId,
				Note = request.Note
			});
			return Ok();
		}
    }
}
