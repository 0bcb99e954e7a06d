/*
 * Looks up cities for the authenticated user. The like text is passed unchanged to the geo names
 * repository, and each match is reduced to a UserCity holding only Id and Name, so no other
 * repository fields reach the response.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Dal.Geo;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route ("api/v1/[controller]")]
	[System.Obsolete ("Delete", true)]
	public class GeoController : BaseController
	{
		private readonly IGeoNamesRepository _geoNamesRepository;

		public GeoController (IGeoNamesRepository geoNamesRepository)
		{
			_geoNamesRepository = geoNamesRepository;
		}

		[Route ("City")]
		[HttpGet]
		public IActionResult City (string like)
		{
			// The repository decides how like is matched; this action adds no trimming or empty
			// check.
			var list = _geoNamesRepository.Search (like);

			var result = list.Select (x => new UserCity {
				Id = x.Id,
				Name = x.Name
			});

			return Ok (result);
		}
	}
}
