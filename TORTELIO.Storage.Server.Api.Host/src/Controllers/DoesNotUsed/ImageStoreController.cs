/*
 * Streams a stored avatar from persistent file storage by its guid, and answers 404 when the
 * storage returns no stream.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route ("api/v2/[controller]")]
	[Obsolete ("Delete", true)]
	public class ImageStoreController : BaseControllerV2Disabled
	{
		private readonly IPersistFileStorageService _persistFileStorageService;

		public ImageStoreController (IPersistFileStorageService persistFileStorageService)

		{
			_persistFileStorageService = persistFileStorageService;
		}

		[Route ("avatar")]
		[HttpGet]
		public IActionResult Avatar (string guid)
		{
			var stream = _persistFileStorageService.GetStream (guid, FileStorageConsts.Avatar);
			if (stream == null) {
				return new NotFoundResult ();
			}

			// FileStreamResult disposes the stream after writing it. Every avatar is labeled
			// image/jpeg, whatever format it was stored in.
			return new FileStreamResult (stream, "image/jpeg");
		}
	}
}
