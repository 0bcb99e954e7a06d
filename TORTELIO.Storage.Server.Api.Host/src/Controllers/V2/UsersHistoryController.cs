/*
 * Serves admin-only endpoints under api/v2/usershistory that return authentication history and the
 * filter options used to narrow it. Every action checks CurrentUser.IsAdmin and answers 406
 * otherwise, then scopes its work to customers from ICustomersService.SuccessCustomers.
 * GetAuthActions builds an AuthUserActionsConditions from the request, lets filter conditions
 * override parts of it, and then counts and pages through IAuthUserActionsRepository. The two
 * filter actions query IUserHistoryFiltersService, passing an empty customer list for super
 * admins.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using TORTELIO.Storage.Server.Api.Host.Models.V2.Profile;
using TORTELIO.Storage.Server.Api.Host.Models.V2.UsersHistory;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Common;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// Because of ApiController, the complex request parameter of GetAuthActions is bound from the
    /// body and invalid model state returns 400 automatically.
    /// </summary>
    [Authorize]
    [Route("api/v2/usershistory")]
    [ApiController]
    public class UsersHistoryController : BaseControllerV2
    {
        private readonly IAuthUserActionsRepository _authUserActionsRepository;
        private readonly IUserHistoryFiltersService _userHistoryFiltersService;
        private readonly IUserActionRepository _userActionRepository;
        private readonly IUserService _userService;
        private readonly ICustomersService _customersService;

        public UsersHistoryController(IAuthUserActionsRepository authUserActionsRepository,
            ICustomersService customersService, IUserHistoryFiltersService userHistoryFiltersService,
            IUserActionRepository userActionRepository, IUserService userService)

        {
            _authUserActionsRepository = authUserActionsRepository;
            _customersService = customersService;
            _userHistoryFiltersService = userHistoryFiltersService;
            _userActionRepository = userActionRepository;
            _userService = userService;
        }

        [HttpPost]
        [Route("authactions")]
        public IActionResult GetAuthActions(UserAuthHistoryRequest request)
        {
            // A null body gives 400 before the admin check, so even a non-admin sees 400 for a
            // missing body.
            if (request == null)
                return BadRequest();
            if (!CurrentUser.IsAdmin())
                return StatusCode(406);
            var response = new UserAuthHistoryResponse { Actions = new List<UserAuthHistoryInfo>(0) };
            // A non-super-admin with no granted customers gets an empty Actions list and a default
            // TotalCount.
            var customers = _customersService.SuccessCustomers(CurrentUser.Roles).ToList();
            if (!customers.FastAny() && !CurrentUser.IsSuperAdmin())
                return Ok(response);
            // The top-level request fields seed the conditions, and CustomerIds always holds the
            // caller's granted customers.
            var filter = new AuthUserActionsConditions
            {
                UserIds = request.UserIds,
                Types = request.ActionTypes,
                Count = request.Count,
                Offset = request.Offset,
                Query = request.Query,
                DateFrom = request.DateRange?.From,
                DateTo = request.DateRange?.To,
                SortField = request.SortField,
                SortDirection = request.SortDirection,
                CustomerIds = customers
            };
            // Conditions override the seeded values in order, so a later condition of the same
            // type wins. A DateRange condition with a null range sets both bounds to null, and
            // types not handled here are ignored.
            if (request.FilterConditions.FastAny())
            {
                foreach (var condition in request.FilterConditions)
                {
                    switch (condition.Type)
                    {
                        case FilterType.ListUsers:
                            filter.UserIds = condition.NumValues;
                            break;
                        case FilterType.DateRange:
                            filter.DateFrom = condition.DateRange?.From;
                            filter.DateTo = condition.DateRange?.To;
                            break;
                        default:
                            // Values not defined in AuthActionType are dropped, so if none are
                            // defined Types becomes an empty sequence and the request's
                            // ActionTypes are discarded. The projection is lazy and is evaluated
                            // when the repository enumerates it.
                            if (condition.Type == FilterType.AuthActionType && condition.NumValues.FastAny())
                                filter.Types = condition.NumValues.Select(x => (int) x).Where(x => Enum.IsDefined(typeof(AuthActionType), x)).Select(x => (AuthActionType)x);

                            break;
                    }
                }
            }
            // Counting first lets a zero total return without loading a page.
            response.TotalCount = _authUserActionsRepository.GetListCount(filter);
            if (response.TotalCount == 0)
                return Ok(response);
            var list = _authUserActionsRepository.GetList(filter);
            response.Actions = list.Select(x => new UserAuthHistoryInfo
            {
                ActionType = x.AuthActionType,
                Browser = x.Browser,
                Date = x.Date,
                DeviceType = x.DeviceType,
                Ip = x.Ip,
                Name = x.Name,
                Os = x.Os,
                UserId = x.UserId
            }).ToList();
            return Ok(response);
        }

        [Route("filters/default")]
        [HttpGet]
        public IActionResult GetDefaultFilters([FromQuery] int count)
        {
            if (!CurrentUser.IsAdmin())
                return StatusCode(406);

            var filters = new List<DefaultUserFilter>();

            // Select(x => x).ToList() only copies the sequence into a list.
            var customers = CurrentUser.IsSuperAdmin()
                ? new List<int>()
                : _customersService.SuccessCustomers(CurrentUser.Roles).Select(x => x).ToList();

            // users
            var filter = new DefaultUserFilter { Type = FilterType.ListUsers };
            // Items holds at most count entries from offset 0 with no query, while TotalCount is
            // the full count, so a client can tell that more entries exist.
            filter.Items = _userHistoryFiltersService
                .GetUsersFilter(customers, count, 0, null).ToList();
            filter.TotalCount =
                _userHistoryFiltersService.GetUsersFilterCount(customers, null);
            filters.Add(filter);

            // action types
            filter = new DefaultUserFilter { Type = FilterType.AuthActionType };
            // The action-type options are not scoped by customer.
            filter.Items = _userHistoryFiltersService
                .GetUserActionsFilter(count, 0, null).ToList();
            filter.TotalCount =
                _userHistoryFiltersService.GetUserActionsFilterCount(null);
            filters.Add(filter);

            return Ok(new DefaultUserFiltersResponse { DefaultFilters = filters.ToList() });
        }


        [Route("filter")]
        [HttpPost]
        public IActionResult GetFilters([FromBody] FilterRequetCondition request)
        {
            // The admin check runs before the null check here, so a non-admin sending no body gets
            // 406 rather than 400.
            if (!CurrentUser.IsAdmin())
                return StatusCode(406);

            if (request == null)
                return BadRequest();
            var response = new ProfileFiltersResponse();

            var customers = CurrentUser.IsSuperAdmin()
                ? new List<int>()
                : _customersService
                    .SuccessCustomers(CurrentUser.Roles).Select(x => x).ToList();
            // Only ListUsers is handled; any other type returns a ProfileFiltersResponse with
            // default values.
            switch (request.Type)
            {
                case FilterType.ListUsers:
                    response.FilterItems = _userHistoryFiltersService
                        .GetUsersFilter(customers, request.Count, request.Offset, request.Query).ToList();
                    response.TotalCount =
                        _userHistoryFiltersService.GetUsersFilterCount(customers, request.Query);
                    break;
            }

            return Ok(response);
        }
    }
}
