/*
 * Manages the signed-in user's subscriptions under api/v2/UserSubscription: Me lists them, Feed
 * gathers the feed entries for all of them, and Add saves a batch. Both reads serialize their
 * result with Json.NET as indented text before passing it to Ok. The Obsolete attribute with error
 * set to true makes any reference to this class a compile error.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class UserSubscriptionController : V2.BaseControllerV2Disabled
    {
        private readonly IUserSubscriptionRepository _userSubscriptionRepository;
        private readonly ISubscriptionFeedRepository _subscriptionFeedRepository;
				
        public UserSubscriptionController(
			IUserSubscriptionRepository userSubscriptionRepository, 
			ISubscriptionFeedRepository subscriptionFeedRepository)
        {
            _userSubscriptionRepository = userSubscriptionRepository;
            _subscriptionFeedRepository = subscriptionFeedRepository;
        }
        
        [HttpGet]
		[Authorize]
		[Route("Feed")]
		public IActionResult Feed(DateTime? timestamp)
        {
            var userId = CurrentUser.Id;
            var list = _userSubscriptionRepository.GetByUserId(userId);
            // Only the subscription ids are passed on. Select is deferred, so the repository
            // enumerates the user's list when it reads the sequence.
            var source = list.Select(x => x.SubscriptionId);
            var res = _subscriptionFeedRepository.GetBySubscription(source, null);
            return Ok(JsonConvert.SerializeObject(res, Formatting.Indented));
        }

        [HttpGet]
		[Authorize]
		[Route("Me")]
		public IActionResult Me()
        {
            var userId = CurrentUser.Id;
			var list = _userSubscriptionRepository.GetByUserId(userId);
			return Ok(JsonConvert.SerializeObject(list, Formatting.Indented));
        }

		[HttpPost]
		[Authorize]
		[Route("Add")]
		public IActionResult AddNew(UserSubscriptionLocal[] items)
        {
            var userId = CurrentUser.Id;
            // UserId is always set from the signed-in user and never from the posted item, so
            // every saved row belongs to the caller. Timestamp is not copied.
            var list = items.Select(item => new UserSubscription {
                Id = item.Id,
                UserId = userId,
                IsEnabled = item.IsEnabled,
                SubscriptionId = item.SubscriptionId
            }).ToList();
            // The whole list goes to the repository in one Save call.
            _userSubscriptionRepository.Save(list);
            return Ok();
        }

    }

    public sealed class UserSubscriptionLocal
    {
        public long Id { get; set; }
        public long SubscriptionId { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
