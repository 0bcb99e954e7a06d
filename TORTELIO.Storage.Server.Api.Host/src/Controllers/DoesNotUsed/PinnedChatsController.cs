/*
 * Pins, lists and unpins chats for the caller. Each action uses the current user's id as the owner
 * and passes it to IPinnedChatsService, together with the member from the body where one is
 * needed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route ("api/v2/[controller]")]
	[System.Obsolete ("Delete", true)]
	public class PinnedChatsController : BaseControllerV2Disabled
	{
		private readonly IPinnedChatsService _pinnedChatsService;

		public PinnedChatsController (IPinnedChatsService pinnedChatsService)
		{
			_pinnedChatsService = pinnedChatsService;
		}

		[Route ("PinChat")]
		[HttpPost]
		public IActionResult PinChat ([FromBody] PinChatRequest request)
		{
			// A blank or whitespace-only member is rejected with a 400 before the service is
			// called.
			if (string.IsNullOrWhiteSpace (request.Member)) {
				return BadRequest ("Empty member");
			}

			var contactId = CurrentUser.Id;

			// The response is an empty 200; nothing from the pin call is returned to the client.
			_pinnedChatsService.PinChat (contactId, request.Member);
			return Ok ();
		}

		[Route ("GetPinnedChats")]
		[HttpGet]
		public GetPinnedChatsResponse GetPinnedChats ()
		{
			var contactId = CurrentUser.Id;

			// The service's response object is serialized directly as the response body.
			return _pinnedChatsService.GetPinnedChats (contactId);
		}

		[Route ("UnpinChat")]
		[HttpPost]
		public IActionResult UnpinChat ([FromBody] PinChatRequest request)
		{
			if (string.IsNullOrWhiteSpace (request.Member)) {
				return BadRequest ("Empty member");
			}

			var contactId = CurrentUser.Id;

			_pinnedChatsService.UnpinChat (contactId, request.Member);
			return Ok ();
		}
	}
}
