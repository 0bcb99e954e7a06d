/*
 * Subscription endpoints under api/v2/Subscription that forward each call to the subscription
 * manager with the signed-in user's id, so feeds, listing, adding, updating and deleting are all
 * scoped to that user. Reads return the manager's result through Ok. Writes return an empty Ok
 * after the manager call completes. The Obsolete attribute with error set to true makes any
 * reference to this class a compile error.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Chats;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
    [Authorize]
	[Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class SubscriptionController : V2.BaseControllerV2Disabled
    {
        private readonly ISubscriptionManager _subscriptionManager;

        public SubscriptionController(ISubscriptionManager subscriptionManager)
        {
            _subscriptionManager = subscriptionManager;
        }

		[HttpGet]
		[Authorize]
		[Route("Feed")]
		public IActionResult Feed()
        {
            return Ok(_subscriptionManager.Feeds(CurrentUser.Id));
        }

		[HttpGet]
		[Authorize]
		[Route("List")]
		public IActionResult List()
        {
            return Ok(_subscriptionManager.List(CurrentUser.Id));
        }

		[HttpPost]
		[Authorize]
		[Route("Add")]
		public IActionResult AddNew(Subscription[] items)
        {
            _subscriptionManager.AddNew(items, CurrentUser.Id);
            return Ok();
        }

		[HttpPost]
		[Authorize]
		[Route("Update")]
		public IActionResult Update(Subscription item)
        {
            _subscriptionManager.Update(item, CurrentUser.Id);
            return Ok();
        }
        
		[HttpPost]
		[Authorize]
		[Route("Delete")]
		public IActionResult Delete(SubscriptionDeleteRequest request)
        {
            _subscriptionManager.Delete(request, CurrentUser.Id);
            return Ok();
        }
    }
}
