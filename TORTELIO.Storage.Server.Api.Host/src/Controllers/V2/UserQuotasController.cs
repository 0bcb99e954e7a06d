/*
 * Serves create, read, update, delete and list operations for user quota records, plus assigning a
 * quota to the users of a role. Each action that works on one quota either loads it through
 * IUserQuotaService or takes it from the request body, then calls ICustomersService.IsAdmin with
 * the caller's roles and the quota's CustomerId before changing or returning anything. Add and
 * Update apply the same content rules: a non-empty name of at most 64 characters and a non-zero
 * size. The private mappers convert between the UserQuota entity and UserQuotaModel, and the list
 * overload also carries a per-quota user count.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Models.V2;
using TORTELIO.Storage.Server.Api.Host.Models.V2.UserQuotas;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Common;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.UserQuotas.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// All actions need an authenticated caller, and the route resolves to api/v2/UserQuotas;
    /// CurrentUser comes from BaseControllerV2.
    /// </summary>
    [Authorize]
    [Route("api/v2/[controller]")]
    public class UserQuotasController : BaseControllerV2
    {
        private readonly IUserQuotaService _userQuotaService;
        private readonly ICustomersService _customersService;
        private readonly IRoleService _roleService;

        public UserQuotasController(IUserQuotaService userQuotaService, ICustomersService customersService, IRoleService roleService)
        {
            _userQuotaService = userQuotaService;
            _customersService = customersService;
            _roleService = roleService;
        }

        [HttpGet]
        public IActionResult Get([FromQuery]long id)
        {
            // Existence is checked before rights, so an unknown id yields NotFound for any caller,
            // while a rights failure is reported as NotAcceptable (406).
            var quota = _userQuotaService.Get(id);
            if (quota == null)
                throw new ApiException(ApiStatusCode.NotFound, (int)AppApiCode.NotFound_QuotaNotFound, "ObjectNotFound");

            if (!_customersService.IsAdmin(CurrentUser.Roles, quota.CustomerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, (int) AppApiCode.Error_NoRights, "NoRights");

            return Ok(MapToModel(quota));
        }

        [HttpDelete]
        public IActionResult Delete([FromQuery]long id)
        {
            var quota = _userQuotaService.Get(id);
            if (quota == null)
                throw new ApiException(ApiStatusCode.NotFound, (int)AppApiCode.NotFound_QuotaNotFound, "ObjectNotFound");

            if (!_customersService.IsAdmin(CurrentUser.Roles, quota.CustomerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, (int) AppApiCode.Error_NoRights, "NoRights");
            
            // The delete runs only after the quota exists and the caller administers its customer.
            _userQuotaService.Delete(id);

            return Ok();
        }

        [HttpPost]
        public IActionResult Add([FromBody] UserQuotaModel quota)
        {
            if (quota == null)
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.EmptyUserQuota, "EmptyParameter");
            // Rights are checked against the CustomerId sent in the body, and before the content
            // checks, so a caller without rights gets NoRights even when the name is empty.
            if (!_customersService.IsAdmin(CurrentUser.Roles, quota.CustomerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)AppApiCode.Error_NoRights, "NoRights");
            if (string.IsNullOrEmpty(quota?.Name))
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.QuotaEmptyName, "EmptyQuotaName");
            // The limit is inclusive: a 64-character name passes and a 65-character name is
            // rejected.
            if (quota.Name.Length > 64)
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.QuotaNameTooBig, "LongQuotaName");
            // Size is only compared with zero; any other value is passed to the service unchanged.
            if (quota.Size == 0)
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.QuotaZeroSize, "ZeroQuotaSize");

            var result = _userQuotaService.Add(MapFromModel(quota));

            return Ok(result);
        }

        [HttpPut]
        public IActionResult Update([FromBody] UserQuotaModel quota)
        {
            // A missing stored quota returns a plain 400 with a text message rather than an
            // ApiException.
            var q = _userQuotaService.Get(quota.Id);
            if (q == null) return BadRequest("Quota not found");

            // Both the stored quota's customer and the customer in the body must be administered
            // by the caller, so moving a quota from customer 1 to customer 2 needs admin rights on
            // both.
            if (!_customersService.IsAdmin(CurrentUser.Roles, q.CustomerId) || !_customersService.IsAdmin(CurrentUser.Roles, quota.CustomerId))
                throw new ApiException(ApiStatusCode.NotAcceptable, (int) AppApiCode.Error_NoRights, "NoRights");

            if (string.IsNullOrEmpty(quota?.Name))
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.QuotaEmptyName, "EmptyQuotaName");

            if (quota.Name.Length > 64)
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.QuotaNameTooBig, "LongQuotaName");
            if (quota.Size == 0)
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.QuotaZeroSize, "ZeroQuotaSize");

            var result = _userQuotaService.Update(MapFromModel(quota));

            return Ok(result);
        }

        [HttpPost]
        [Route("list")]
        public IActionResult GetList([FromBody] GetUserQuotasRequestModel request)
        {
            if (request == null)
                return BadRequest();

            // ReSharper disable once PossibleMultipleEnumeration
            var customers = _customersService.SuccessCustomers(CurrentUser.Roles);
            // ReSharper disable once PossibleMultipleEnumeration
            if (!customers.FastAny() && !CurrentUser.IsSuperAdmin())
                // ReSharper disable once PossibleMultipleEnumeration
                return Ok(new GetUserQuotasResponseModel());

            // SuccessCustomers gives the customer ids the caller's roles grant; a caller with none
            // who is not a super admin gets an empty response. When filter conditions exist, each
            // ListItems filter replaces the customer set with its ids, intersected with the
            // caller's customers if there are any. For example, caller customers {1, 2} and filter
            // ids {2, 3} give {2}; several ListItems filters narrow in turn.
            if (request.FilterConditions.FastAny())
            {
                foreach (var filter in request.FilterConditions)
                {
                    if (filter.Type == FilterType.ListItems)
                    {
                       
                        var ids = filter.NumValues?.Select(x => (int) x).ToList();
                        // ReSharper disable once PossibleMultipleEnumeration
                        customers = customers.FastAny() ? ids.Where(x => customers.Contains(x)).ToList() : ids;
                    }
                }
            }
            else
            {
                // With no filter conditions, only the caller's own CustomerId is listed, even if
                // the caller administers other customers.
                customers = new List<int>(){CurrentUser.CustomerId};
            }

            var response = new GetUserQuotasResponseModel
            {
                TotalCount = _userQuotaService.Count(customers, request.Query), 
                Items = new List<UserQuotaModel>()
            };
            

            // The count is taken first so a zero total skips the list query.
            if (response.TotalCount == 0)
                return Ok(response);

            // List returns counter containers, so the CounterContainer overload of MapToModel
            // fills UserCount; paging, query and LoadUseCount are passed straight through.
            response.Items.AddRange(
                _userQuotaService.List(customers, request.Count, request.Offset, request.Query, request.LoadUseCount)
                    .Select(x => MapToModel(x)).ToList());

            return Ok(response);
        }

        /// <summary>
        /// Set quota by roleId
        /// </summary>
        [HttpPost]
        [Route("setbyrole")]
        public IActionResult SetByRole([FromBody] SetQuotaByRoleRequest request)
        {
            // The quota and role must both exist and belong to the same customer, and the caller
            // must administer that customer; unlike the other actions, every failure here,
            // including NoRights, returns BadRequest.
            var quota = _userQuotaService.Get(request.QuotaId);
            if (quota == null)
                throw new ApiException(ApiStatusCode.BadRequest, (int) AppApiCode.Error_QuotaNotFound, "NotFoundQuota");

            var role = _roleService.GetRole(request.RoleId);
            if (role == null)
                throw new ApiException(ApiStatusCode.BadRequest, (int) AppApiCode.Error_RoleNotFound, "RoleNotFound");
            
            if (quota.CustomerId != role.CustomerId)
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.Error_NoRights, "NoRights");
            
            if (!_customersService.IsAdmin(CurrentUser.Roles, quota.CustomerId))
                throw new ApiException(ApiStatusCode.BadRequest, (int)AppApiCode.Error_NoRights, "NoRights");
            
            // IsQuotaDown is passed through unchanged to the service, which applies the quota to
            // the role.
            _userQuotaService.SetQuotaByRole(role, quota, request.IsQuotaDown);

            return Ok();
        }

        /// <summary>
        /// The plain entity has no user count, so UserCount stays at its default.
        /// </summary>
        private static UserQuotaModel MapToModel(UserQuota quota)
        {
            return new UserQuotaModel
            {
                Id = quota.Id,
                Name = quota.Name,
                Size = quota.Size,
                CustomerId = quota.CustomerId,
                IsDefault = quota.IsDefault
            };
        }

        private static UserQuotaModel MapToModel(CounterContainer<UserQuota> quota)
        {
            return new UserQuotaModel
            {
                Id = quota.Entity.Id,
                Name = quota.Entity.Name,
                Size = quota.Entity.Size,
                UserCount = quota.Count,
                CustomerId = quota.Entity.CustomerId,
                IsDefault = quota.Entity.IsDefault
            };
        }

        /// <summary>
        /// A null IsDefault in the model is stored as false.
        /// </summary>
        private static UserQuota MapFromModel(UserQuotaModel model)
        {
            return new UserQuota
            {
                Id = model.Id,
                Name = model.Name,
                Size = model.Size,
                CustomerId = model.CustomerId,
                IsDefault = model.IsDefault ?? false
            };
        }
    }
}
