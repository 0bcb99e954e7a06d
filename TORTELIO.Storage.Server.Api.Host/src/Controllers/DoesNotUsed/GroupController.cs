/*
 * Lists the groups of the current user's customer, keeping only those whose TypeId equals type
 * and, when like has text, whose name starts with it.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Groups;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route ("api/v1/[controller]")]
	[System.Obsolete ("Delete", true)]
	public class GroupController : BaseController
	{
		private readonly IGroupRepository _groupRepository;

		public GroupController (IGroupRepository groupRepository)
		{
			_groupRepository = groupRepository;
		}

		[Route ("")]
		[HttpGet]
		public IActionResult Get (string like, int type)
		{
			var groups = _groupRepository.Get (CurrentUser.CustomerId)
				.Where (x => x.TypeId == type && (string.IsNullOrEmpty (like) || x.Name.StartsWith (like)));

			return Ok (groups);
		}
	}
}
