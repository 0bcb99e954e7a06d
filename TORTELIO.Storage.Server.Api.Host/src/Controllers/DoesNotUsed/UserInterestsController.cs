/*
 * Interest endpoints under api/v1/UserInterests. Add records a user action and then saves one new
 * interest per submitted name, Get loads the interest with a given id, and Search looks interests
 * up by a text fragment. The Obsolete attribute with error set to true makes referencing this
 * class a compile error.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.UserActions;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [Obsolete("Delete", true)]
    public class UserInterestsController : BaseController
    {
        private readonly IUserInterestsRepository _userInterestsRepository;
        private readonly IUserActionService _actionService;

        public UserInterestsController(IUserInterestsRepository userInterestsRepository, 
            IUserActionService actionService)
        {
            _userInterestsRepository = userInterestsRepository;
            _actionService = actionService;
        }

        [HttpPost]
        public IActionResult Add([FromBody] UserInterestsRequest request)
        {
            // The action is logged with the whole request before any interest is saved, so it is
            // recorded even if a later save throws.
            _actionService.LogUserActions(CurrentIdentity.UserId, UserActionType.UserSelected,
                request, "Добавили в избранное",
                EntityTypes.Unknown);

            var response = new List<UserInterest>();
            // Each name is saved on its own and the saved objects are returned; for example, Names
            // ["a","b"] makes two Save calls and a two-element response.
            foreach (var name in request.Names)
            {
                var item = new UserInterest {
                    Name = name
                };
                _userInterestsRepository.Save(item);
                response.Add(item);
            }

            return Ok(response);
        }

        [HttpGet]
        public IActionResult Get(long id)
        {
            // The repository takes a list of ids, so the single id is wrapped in a one-element
            // list.
            var interests = _userInterestsRepository.Get(new List<long> {
                id
            });
            return Ok(interests);
        }

        [Route("Search")]
        [HttpGet]
        public IActionResult Search(string like)
        {
            return Ok(_userInterestsRepository.GetLike(like));
        }
    }

    public sealed class UserInterestsRequest
    {
        public string[] Names { get; set; }
        public long[] Ids { get; set; }
    }
}
