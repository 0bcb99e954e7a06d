/*
 * Serves authenticated HTTP endpoints under api/v1/User for reading user profiles, searching
 * users, changing statuses, roles and customer membership, and reading storage quotas. Each action
 * loads the target users or roles through the repositories or services. It then checks the caller
 * (CurrentUser) against them with ICustomersService.IsAdmin and super-admin checks, and only after
 * that writes through a repository or service. The by-ids Get and Search share one per-user call
 * counter kept in the injected cache, so calls to either count toward the same limit. Refusals
 * come back either as HTTP results (BadRequest, 404, 406, empty Ok) or as a thrown ApiException,
 * depending on the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Models.User;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Entities;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Authorize on the class applies to every action; only the by-ids Get overrides it with
    /// AllowAnonymous.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class UserController : BaseController
    {
        private readonly IUserRepository _userRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserService _userService;
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Holds the per-user call counters used by both Get(GetUserRequest) and Search; entries
        /// are keyed by a string built from the caller's id.
        /// </summary>
        private readonly ICache<string, MethodCallIteration> _loginIterationCache;
        private readonly IRoleService _roleService;
        private readonly ICustomersService _customersService;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly IUserQuotaService _userQuotaService;

        public UserController(IUserRepository userRepository, IRoleRepository roleRepository, IUserService userService,
                              IMessageSettingsService messageSettingsService,
                              ICache<string, MethodCallIteration> loginIterationCache, IRoleService roleService,
                              ICustomersService customersService, IUserQuotasRepository userQuotasRepository,
                              IUserQuotaService userQuotaService)
        {
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _userService = userService;
            _messageSettingsService = messageSettingsService;
            _loginIterationCache = loginIterationCache;
            _roleService = roleService;
            _customersService = customersService;
            _userQuotasRepository = userQuotasRepository;
            _userQuotaService = userQuotaService;
        }

        #region Get user info

        /// <summary>
        /// Get current user
        /// </summary>
        /// <returns>User model</returns>
        [HttpGet]
        [Route("")]
        public IActionResult Get()
        {
            var user = CurrentUser;
            // The caller's own record is mapped by the service together with the request host
            // string from ToUriComponent, and the result is returned as-is.
            var chatUser = _userService.Get(user, Request.Host.ToUriComponent());

            return Ok(chatUser);
        }

        /// <summary>
        /// Get info by user ids
        /// </summary>
        /// <param name="request"></param>
        /// <returns>List of user</returns>
        [HttpPost]
        [AllowAnonymous]
        [Route("Get")]
        public IActionResult Get([FromBody] GetUserRequest request)
        {
            var currentUser = CurrentUser;
            // The action allows anonymous access, so a caller without a user gets an empty list
            // instead of an error.
            if (currentUser == null)
            {
                return Ok(new List<object>(0));
            }

            var ids = request.Ids;
            if (ids == null)
            {
                // A null Ids is rejected, but an empty list continues on to the call counter and
                // the lookup.
                return BadRequest("request.Ids can not be empty");
            }

            // Duplicates are removed before counting, so [5, 5, 7] counts as 2 ids against the
            // limits below.
            ids = ids.Distinct().ToList();

            var idsCount = ids.Count;
            // A request for only the caller's own id, e.g. [5] from user 5, is answered from
            // CurrentUser without a lookup and without touching the call counter.
            if (idsCount == 1 && ids.Contains(currentUser.Id))
            {
                return Ok(MapUser(new[] { currentUser }, true, null));
            }

            // Limits: a counter above 30, or more than 1000 distinct ids in one request, is
            // refused.
            var maxCount = 30;
            var maxAuthorizedUsersCount = 1000;
            var isAnonymous = currentUser == null;
            if (isAnonymous)
            {
                maxCount = 10;
                maxAuthorizedUsersCount = 30;
            }

            // Example: 1001 distinct ids gives BadRequest before the counter is touched, so such
            // requests are not counted.
            if (idsCount > maxAuthorizedUsersCount)
            {
                return BadRequest("To may userIds");
            }

            // The same key string is built in Search, so both actions draw on one counter per
            // user.
            var key = $"Method Get user {currentUser?.Id}";
            var iteration = GetMethodCallIteration(key);
            // Once the counter passes maxCount, e.g. on the 31st counted call, the action returns
            // an empty list rather than an error status.
            if (iteration.Count > maxCount)
            {
                return Ok(new List<object>(0));
            }

            var users = _userService.GetByIds(ids, false);
            // Customer ids are gathered only when SaasHelper reports SaaS mode; otherwise null is
            // passed to the mapper for every user.
            var availableCustomerIds = SaasHelper.IsSaas(_messageSettingsService)
                ? _customersService.GetAvailableCustomers(currentUser)
                : null;

            return Ok(MapUser(users, isAuthorized: true, availableCustomerIds));
        }

        /// <summary>
        /// Maps each user through IUserService.Map with the same authorization flag and customer id
        /// list, keeping input order.
        /// </summary>
        private List<object> MapUser(IEnumerable<User> users, bool isAuthorized, List<int> customerIds)
        {
            var items = new List<object>();
            foreach (var user in users)
            {
                items.Add(_userService.Map(user, isAuthorized, customerIds));
            }

            return items;
        }

        /// <summary>
        /// Returns the counter for key, creating it and storing it with the value 60 passed to
        /// SetValue when the cache has none. It then increments the counter on every call,
        /// including the one that created it.
        /// </summary>
        private MethodCallIteration GetMethodCallIteration(string key)
        {
            var iteration = _loginIterationCache[key];
            if (iteration == null)
            {
                iteration = new MethodCallIteration(key);
                _loginIterationCache.SetValue(key, iteration, 60);
            }

            iteration.Increment();

            return iteration;
        }
        #endregion

        #region Change user status
        /// <summary>
        /// Change user status
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="status"></param>
        /// <returns>StatusCode</returns>
        [HttpGet]
        [Route("ChangeStatus")]
        public IActionResult ChangeStatus(long userId, UserStatus status)
        {
            // Checks run in this order: target exists (404), caller is admin of the target's
            // customer, target is not the caller, and a non-super-admin cannot touch a super
            // admin. Each failed rule throws ApiException with its own sub-status.
            var user = _userRepository.Get(userId);
            if (user == null)
            {
                return StatusCode(StatusCodes.Status404NotFound);
            }

            if (!_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            if (CurrentUser.Id == userId)
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights_UserCanNotChangeYourStatus, "NoRights");
            }

            if (!CurrentUser.IsSuperAdmin() && user.IsSuperAdmin())
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights_UserCanNotChangeSuperAdmin, "NoRights");
            }

            // Even after the admin checks, the status is written only when the target belongs to
            // the caller's own customer; a target in another administered customer gets an empty
            // Ok and no change.
            if (user.CustomerId == CurrentUser.CustomerId)
            {
                // The loaded user object is updated in memory so the response shows the new status
                // along with the repository write.
                user.Status = status;
                _userRepository.ChangeStatus(user.Id, status);
                
                return Ok(user);
            }

            return Ok();
        }

        /// <summary>
        /// Change users status
        /// </summary>
        /// <param name="request"></param>
        /// <returns>StatusCode</returns>
        [HttpPost]
        [Route("ChangeStatuses")]
        public IActionResult ChangeStatuses([FromBody]ChangeUsersStatusRequest request)
        {
            // Every loaded user must pass every check before anything is written; one failing user
            // rejects the whole batch.
            var users = _userService.GetByIds(request.Ids, false);
            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            if (users.Any(x => CurrentUser.Id == x.Id))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights_UserCanNotChangeYourStatus, "NoRights");
            }

            if (!CurrentUser.IsSuperAdmin())
            {
                if (users.Any(x => x.IsSuperAdmin()))
                {
                    throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights_UserCanNotChangeSuperAdmin, "NoRights");
                }
            }

            // The write uses request.Ids as sent; when it has no items the repository call is
            // skipped and Ok is still returned.
            if (request.Ids.FastAny())
            {
                _userRepository.ChangeStatuses(request.Ids, request.Status);
            }

            return Ok();
        }

        #endregion

        #region Roles
        /// <summary>
        /// Add user role
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="roleId"></param>
        /// <returns>StatusCode</returns>
        [HttpGet]
        [Route("AddRole")]
        public IActionResult AddRole(long userId, int roleId)
        {
            // The role is looked up first; an unknown role id, or a super-admin role requested by
            // a non-super-admin, ends with BadRequest before the user is loaded.
            var role = _roleRepository.Get(new List<long> { roleId }).FirstOrDefault();
            if (role == null)
            {
                return BadRequest($"Role not found {roleId}");
            }

            if (role.Type == RoleType.SuperAdmin && !CurrentUser.IsSuperAdmin())
            {
                return BadRequest($"Can not add super user role {roleId}");
            }

            var user = _userService.GetByIds(new List<long> { userId }, false).FirstOrDefault();
            if (user == null)
            {
                return BadRequest($"User not found {userId}");
            }

            // Access to the target user is granted to a super admin, to a caller in the same
            // customer, or to an admin of the user's customer; all three must fail for
            // AccessDenied.
            if (!CurrentUser.IsSuperAdmin() && user.CustomerId != CurrentUser.CustomerId &&
                !_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId))
            {
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {CurrentUser.Id} does not have rights to userId: {userId}");
            }

            // The role itself may be granted by an admin of the role's customer, by a super admin,
            // or by a caller who already holds that role id.
            if (_customersService.IsAdmin(CurrentUser.Roles, role.CustomerId) || CurrentUser.IsSuperAdmin() ||
                (CurrentUser.Roles.FastAny() && CurrentUser.Roles.Any(x => x.Id == roleId)))
            {
                _roleRepository.AddUserRole(userId, roleId);
            }
            else
            {
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {CurrentUser.Id} does not have rights to roleId: {role.Id}");
            }

            return Ok();
        }

        /// <summary>
        /// Remove user role
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="roleId"></param>
        /// <returns>StatusCode</returns>
        [HttpDelete]
        [Route("RemoveRole")]
        public IActionResult RemoveRole(long userId, int roleId)
        {
            // Unlike AddRole, every refusal after the role lookup returns an empty Ok, so the
            // response looks the same whether or not a role was removed.
            var role = _roleRepository.Get(new List<long> { roleId }).FirstOrDefault();
            if (role == null)
            {
                return BadRequest($"Role not found {roleId}");
            }

            // A role with no customer skips this check; a role bound to a customer the caller does
            // not administer is left alone.
            if (role.CustomerId.HasValue && !_customersService.IsAdmin(CurrentUser.Roles, role.CustomerId.Value))
            {
                return Ok();
            }

            var user = _userService.GetByIds(new List<long>{userId}, false).FirstOrDefault();
            if (user == null)
            {
                return Ok();
            }

            if (!_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId))
            {
                return Ok();
            }

            // Even past the customer checks, deletion needs the caller to be an admin or to hold
            // the same role id.
            if (CurrentUser.IsAdmin() ||
                (CurrentUser.Roles.FastAny() && CurrentUser.Roles.Any(x => x.Id == roleId)))
            {
                _roleRepository.DeleteUserRole(userId, roleId);
            }

            return Ok();
        }

        /// <summary>
        /// Bulk change roles 
        /// </summary>
        /// <param name="request"></param>
        /// <returns>StatusCode</returns>
        [HttpPost]
        [Route("BulkChangeRoles")]
        [Authorize]
        public IActionResult BulkChangeRoles([FromBody] BulkChangeRolesRequest request)
        {
            // The caller must be an admin before any users are loaded.
            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            var users = _userRepository.GetByIds(request.UserIds);
            // No matching users means nothing to change, so Ok is returned without checking roles.
            if (!users.FastAny())
            {
                return Ok();
            }

            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            // Roles that are not found or have no CustomerId drop out here and are not checked
            // against the caller's admin rights. The query is lazy, so GetRole runs while Any
            // below enumerates it.
            var targetRoles = request.RoleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null && x.CustomerId.HasValue);

            if (targetRoles.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId.Value)))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            foreach (var user in users)
            {
                // request.RoleIds is passed unchanged for each user, together with CurrentUser, so
                // UpdateRoles receives the full target role set rather than a difference.
                _roleService.UpdateRoles(request.RoleIds, user, CurrentUser);
            }

            return Ok();
        }

        /// <summary>
        /// Bulk add roles 
        /// </summary>
        /// <param name="request"></param>
        /// <returns>StatusCode</returns>
        [HttpPost]
        [Route("BulkAddRoles")]
        [Authorize]
        public IActionResult BulkAddRoles([FromBody] BulkChangeRolesRequest request)
        {
            // These null checks run before the admin check, so a malformed body gets BadRequest
            // even from a non-admin.
            if (request?.UserIds == null)
            {
                return BadRequest("request.UserIds can not be null");
            }

            if (request?.RoleIds == null)
            {
                return BadRequest("request.RoleIds can not be null");
            }

            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            // Unlike BulkChangeRoles, an empty user result is not returned early; the checks pass
            // and the loop does nothing.
            var users = _userRepository.GetByIds(request.UserIds);

            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            var targetRoles = request.RoleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null && x.CustomerId.HasValue);

            if (targetRoles.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId.Value)))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            foreach (var user in users)
            {
                // The new set is the requested ids followed by the user's current role ids, so
                // existing roles are kept. Example: request [3] and existing [1, 3] give [3, 1,
                // 3], duplicates included.
                var newRoles = new List<long>(request.RoleIds);
                newRoles.AddRange(user.Roles.Select(x => x.Id));
                _roleService.UpdateRoles(newRoles, user, CurrentUser);
            }

            return Ok();
        }

        #endregion

        /// <summary>
        /// Get user by email
        /// </summary>
        [HttpGet]
        [Route("GetByEmail")]
        public IActionResult GetByEmail(string email)
        {
            // An email must be non-empty and contain '@'; anything else is BadRequest without a
            // lookup.
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                return BadRequest();

            var user = _userRepository.GetByEmail(email);
            if (user == null)
                return NotFound("User not found " + email);

            // The mapped model is built with authorization on and no customer id list.
            var chatUser = _userService.Map(user, isAuthorized: true, null);

            return Ok(chatUser);
        }

        [HttpPost]
        [Route("GetBy")]
        public IActionResult GetBy([FromBody]GetUserRequest request)
        {
            // Delegates to GetBypass, which looks up Query as an email and returns a list of zero
            // or one user.
            return GetBypass(request);
        }

        [HttpPost]
        [Route("Search")]
        public IActionResult Search([FromBody]GetUserRequest request)
        {
            // This key matches the one in Get(GetUserRequest), so search calls and by-ids calls
            // add to the same per-user counter. Past 30, this action throws TooManyRequests
            // instead of returning an empty list.
            var key = $"Method Get user {CurrentUser?.Id}";
            var iteration = GetMethodCallIteration(key);
            if (iteration.Count > 30)
            {
                throw new ApiException(ApiStatusCode.TooManyRequests, "User try auth to many times: " + key);
            }

            var currentUser = CurrentUser;
            // Starts with the caller's own customer. When OnlyCurrentCustomer is null or false, it
            // is replaced by every customer available to the caller, so only an explicit true
            // narrows the search.
            var customerIds = new List<int> { currentUser.CustomerId };
            if (request.OnlyCurrentCustomer == null || request.OnlyCurrentCustomer == false)
            {
                customerIds = _customersService.GetAvailableCustomers(currentUser);
            }

            // Paging and sort fields are taken from the request as-is, and the caller's id is
            // handed to the search as CurrentUserId.
            var conditions = new UserListConditions
            {
                Query = request.Query,
                Count = request.Size,
                CustomerIds = customerIds,
                Offset = request.Offset,
                SortOrderField = request.SortOrderField,
                SortOrder = request.SortOrder,
                CurrentUserId = currentUser.Id
            };

            var users = _userService.Search(conditions, currentUser);

            return Ok(users);
        }

        [HttpPost]
        [Route("ChangeCustomer")]
        public IActionResult ChangeCustomer([FromBody] ChangeCustomerRequest request)
        {
            // Checks in order: body present, caller is admin (406 otherwise), target customer
            // exists, user ids not empty, caller administers the target customer, and caller
            // administers every user's current customer.
            if (request == null)
            {
                return BadRequest();
            }

            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(StatusCodes.Status406NotAcceptable);
            }

            var customer = _customersService.Get(request.CustomerId);
            if (customer == null)
            {
                return BadRequest("Incorrect customer");
            }

            if (!request.UserIds.FastAny())
            {
                return BadRequest("Empty user ids");
            }

            if (!_customersService.IsAdmin(CurrentUser.Roles, request.CustomerId))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            var users = _userRepository.GetByIds(request.UserIds);
            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x.CustomerId)))
            {
                throw new ApiException(ApiStatusCode.InvalidRequest, (int)ApiSubStatusCode.NoRights, "NoRights");
            }

            // The move uses request.UserIds as sent, not the list of loaded users.
            _userRepository.ChangeCustomer(request.UserIds, request.CustomerId);

            return Ok();
        }

        /// <summary>
        /// Get user quota by user id
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>QuotaModel</returns>
        [HttpGet]
        [Route("Quotas")]
        public IActionResult GetQuotas([FromQuery]long userId)
        {
            // A missing user and a user the caller may not see both give 406; the caller may read
            // quotas for themself or for users of a customer they administer.
            var user = _userService.GetByIds(new List<long> { userId }, false).FirstOrDefault();
            if (user == null || (!_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId) && userId != CurrentUser.Id))
            {
                return StatusCode(StatusCodes.Status406NotAcceptable);
            }

            var metrics = _userQuotasRepository.GetMetricsByUser(userId);

            // Without metrics both sizes stay 0; with metrics but no QuotaId, only UsedSize is
            // set. Example: UsedMemory 500 and no quota gives UsedSize 500, QuotaSize 0.
            var quota = new QuotaModel { UsedSize = metrics?.UsedMemory ?? 0 };
            if (metrics != null)
            {
                if (metrics.QuotaId.HasValue)
                {
                    // A QuotaId that the service cannot resolve also yields QuotaSize 0.
                    quota.QuotaSize = _userQuotaService.Get(metrics.QuotaId.Value)?.Size ?? 0;
                }
            }

            return Ok(quota);
        }

        private IActionResult GetBypass(GetUserRequest request)
        {
            var items = new List<object>();

            // An empty or null Query returns an empty list without a lookup.
            if (string.IsNullOrEmpty(request.Query))
            {
                return Ok(items);
            }

            var user = _userRepository.GetByEmail(request.Query);

            if (user == null)
                return Ok(items);

            items.Add(_userService.Map(user, isAuthorized: true, null));

            return Ok(items);
        }
    }
}
