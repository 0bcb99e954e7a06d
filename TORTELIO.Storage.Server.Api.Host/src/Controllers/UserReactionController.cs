/*
 * Records and reports users' reactions on entities. It can set the current user's reaction, total
 * the reaction counts by type, or read back the current user's own reactions. Every action first
 * runs the same access check through the shared service. That check throws an ApiException instead
 * of returning, so the repository is reached only for entities the user has rights to. For emails,
 * the totals also include reactions on messages linked to the requested one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Reactions;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	[Authorize]
	[Route("api/v1/[controller]")]
	public class UserReactionController : BaseController
	{
		private readonly IUserReactionRepository _userReactionRepository;
		private readonly ISharedService _sharedService;
		private readonly IEmailMessageRepository _emailMessageRepository;

		public UserReactionController(
			IUserReactionRepository userReactionRepository,
			ISharedService sharedService,
			IEmailMessageRepository emailMessageRepository)
		{
			_userReactionRepository = userReactionRepository;
			_sharedService = sharedService;
			_emailMessageRepository = emailMessageRepository;
		}

		[HttpPut]
		[Route("")]
		public IActionResult Set(EntityTypes entityType, long entityId, int type)
		{
			CheckRights(entityType, entityId);

			// The repository takes a batch of entity ids, so a one-element array records the
			// single reaction. The response echoes the query values.
			_userReactionRepository.Add(new[] { entityId }, CurrentUser.Id, entityType, type);
			return Ok(new { entityType, entityId, type });
		}

		[HttpGet]
		[Route("")]
		public IActionResult Get(EntityTypes entityType, long entityId)
		{
			CheckRights(entityType, entityId);

			var entityIds = new List<long> { entityId };
			// Email reactions are pooled across linked messages, so a reaction on any message in
			// the linked set counts toward the requested one.
			if (entityType == EntityTypes.Emails)
			{
				entityIds.AddRange(
					_emailMessageRepository.GetLinked(entityId));
			}

			// Distinct keeps an entity from being counted twice if GetLinked also returns the
			// requested id.
			var reactions = _userReactionRepository.GetMetrics(entityIds.Distinct().ToList(), entityType);

			// Zero-count rows are dropped, and rows of the same type from different entities are
			// merged. For example, type 1 with counts 2 and 3 on two linked emails gives one model
			// with Count 5.
			var res = reactions
				.Where(x => x.Count > 0)
				.GroupBy(x => x.Type);
			
			var models = new List<UserReactionCounterModel>(reactions.Count);
			foreach (var model in res)
			{
				// Each model carries the requested entityId even when its count came partly from
				// linked messages.
				models.Add(new UserReactionCounterModel
				{
					Id = entityId,
					Type = model.Key,
					Count = model.Sum(x => x.Count)
				});
			}

			return Ok(models);
		}

		[HttpGet]
		[Route("User")]
		public IActionResult GetUser(EntityTypes entityType, long entityId)
		{
			CheckRights(entityType, entityId);

			var reactions = _userReactionRepository.Get(CurrentUser.Id, entityType, entityId);

			return Ok(reactions);
		}

		private void CheckRights(EntityTypes entityType, long entityId)
		{
			// A failed rights check becomes a DoesNotHaveContent ApiException whose message names
			// the id and the type.
			if (!_sharedService.HasRights(entityType, entityId, CurrentUser))
				throw new ApiException(ApiStatusCode.DoesNotHaveContent, $"Can not access to {entityId}; {entityType}");
		}
	}
}
