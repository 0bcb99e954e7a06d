/*
 * Exposes HTTP endpoints that check, list, grant and revoke access to storage modules for users
 * and roles. The read endpoints resolve a customer through Validate(module, customerId), which
 * falls back to the caller's own customer and requires the caller to be an admin of it. They then
 * map the service results to id/name catalog values. The write endpoints first run
 * Validate(request) and then require the caller to be an admin of the customer of every targeted
 * user or role before calling the service. Failed checks throw ApiException instead of returning a
 * result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Models.V2.ModuleAccess;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Users;
using System.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// The class-level Authorize attribute applies to every action here, so all endpoints below
    /// assume CurrentUser is an authenticated caller.
    /// </summary>
    [Authorize]
    [Route("api/v2/[controller]")]
    public class ModuleAccessController : BaseControllerV2
    {
        private readonly IModuleAccessService _moduleAccessService;
        private readonly ICustomersService _customersService;
        private readonly IUserService _userService;
        private readonly IRoleService _roleService;

        public ModuleAccessController(IModuleAccessService moduleAccessService, ICustomersService customersService, IUserService userService, IRoleService roleService)
        {
            _moduleAccessService = moduleAccessService;
            _customersService = customersService;
            _userService = userService;
            _roleService = roleService;
        }


        /// <summary>
        /// Проверяет доступность модуля для пользователя
        /// </summary>
        /// <param name="module">Модуль хранилища</param>
        [HttpGet]
        [Route("user")]
        public IActionResult CheckRights([FromQuery] Modules module)
        {
            // Admins skip the lookup entirely. Anyone else passes only if the module is in the set
            // that GetUserAccess returns for their id. A denied check answers 406 with no body
            // rather than throwing.
            if (!CurrentUser.IsAdmin() && !_moduleAccessService.GetUserAccess(CurrentUser.Id).Contains(module))
                return StatusCode(StatusCodes.Status406NotAcceptable);

            return Ok();
        }


        /// <summary>
        /// Возвращает список пользователей с доступом к модулю/подмодулю
        /// </summary>
        /// <param name="module">Модуль хранилища</param>
        /// <param name="customerId">ID клиента для запроса</param>
        [HttpGet]
        [Route("users")]
        public IActionResult GetUsersRights([FromQuery] Modules module, int? customerId = null)
        {
            // The returned value replaces the parameter, so a request without customerId lists
            // entries for the caller's own customer.
            customerId = Validate(module, customerId);

            var result = new AccessRightsResponceModel
            {
                Items = _moduleAccessService.GetUsers(module, customerId).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList()
            };

            return Ok(result);
        }


        /// <summary>
        /// Возвращает список ролей с доступом к модулю/подмодулю
        /// </summary>
        /// <param name="module">Модуль хранилища</param>
        /// <param name="customerId">ID клиента для запроса</param>
        [HttpGet]
        [Route("roles")]
        public IActionResult GetRolesRights([FromQuery] Modules module, int? customerId = null)
        {
            customerId = Validate(module, customerId);

            var roles = _moduleAccessService.GetRoles(module, customerId).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList();

            var result = new AccessRightsResponceModel
            {
                Items = roles
            };

            return Ok(result);
        }


        /// <summary>
        /// Валидация входных данных
        /// </summary>
        /// <returns>Обработанный customerId</returns>
        private int? Validate(Modules module, int? customerId)
        {
            // Example: a caller belonging to customer 5 who omits customerId is checked and
            // answered for customer 5.
            if (customerId is null)
                customerId = CurrentUser.CustomerId;

            // The admin check runs before the module check, so a non-admin who sends module None
            // gets NoRights rather than EmptyParameter.
            if (!_customersService.IsAdmin(CurrentUser.Roles, customerId))
                throw new ApiException(ApiStatusCode.CurrentUserNotAuthorized, ErrorCodes.GeneralErrors.NoRights, "NoRights");

            if (module == Modules.None)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "EmptyParameter");

            return customerId;
        }


        /// <summary>
        /// Дает доступ пользователям для определенного модуля
        /// </summary>
        /// <param name="request">Параметры</param>
        [HttpPost]
        [Route("users")]
        public IActionResult AddUsersRights([FromBody] AddRightsRequestModel request)
        {
            // The request checks must come before ValidateUsers, because that step reads
            // request.Ids and would fail on a null request.
            Validate(request);

            ValidateUsers(request);

            var result = new AccessRightsResponceModel
            {
                Items = _moduleAccessService.AddUsersAccess(request.Module, request.Ids, CurrentUser).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList()
            };

            return Ok(result);
        }


        /// <summary>
        /// Дает доступ ролям для определенного модуля
        /// </summary>
        /// <param name="request">Параметры</param>
        [Route("roles")]
        [HttpPost]
        public IActionResult AddRolesRights([FromBody] AddRightsRequestModel request)
        {
            Validate(request);

            ValidateRoles(request);

            var roles = _moduleAccessService.AddRolesAccess(request.Module, request.Ids, CurrentUser).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList();

            var result = new AccessRightsResponceModel
            {
                Items = roles
            };

            return Ok(result);
        }


        /// <summary>
        /// Удаляет доступ пользователям для определенного модуля
        /// </summary>
        /// <param name="request">Параметры</param>
        [Route("users")]
        [HttpDelete]
        public IActionResult DeleteUsersRights([FromBody] AddRightsRequestModel request)
        {
            Validate(request);

            ValidateUsers(request);

            // Unlike granting, revoking passes no caller to the service and answers an empty 200.
            _moduleAccessService.DeleteUsersAccess(request.Module, request.Ids);

            return Ok();
        }

        /// <summary>
        /// Удаляет доступ ролям для определенного модуля
        /// </summary>
        /// <param name="request">Параметры</param>
        [Route("roles")]
        [HttpDelete]
        public IActionResult DeleteRolesRights([FromBody] AddRightsRequestModel request)
        {
            Validate(request);

            ValidateRoles(request);

            _moduleAccessService.DeleteRolesAccess(request.Module, request.Ids);

            return Ok();
        }


        /// <summary>
        /// These are the checks shared by all four write endpoints. Passing IsAdmin() here is
        /// required in addition to the per-customer admin checks in ValidateUsers and
        /// ValidateRoles.
        /// </summary>
        private void Validate(AddRightsRequestModel request)
        {
            if (request == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "EmptyParameter");

            if (request.Module == Modules.None)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "EmptyParameter");

            if (!CurrentUser.IsAdmin())
                throw new ApiException(ApiStatusCode.CurrentUserNotAuthorized, ErrorCodes.GeneralErrors.NoRights, "NoRights");
        }


        private void ValidateUsers(AddRightsRequestModel request)
        {
            // Only the customers of the users that GetByIds returns are checked. If that result is
            // empty, the Any check is false and the request passes.
            var users = _userService.GetByIds(request.Ids, false).Select(x => x.CustomerId).ToList();

            // A single user whose customer the caller does not administer rejects the whole
            // request before any access is changed.
            if (users.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x)))
                throw new ApiException(ApiStatusCode.CurrentUserNotAuthorized, ErrorCodes.GeneralErrors.NoRights, "NoRights");
        }

        private void ValidateRoles(AddRightsRequestModel request)
        {
            // Each id is resolved separately through GetRole, and the customer of each role is
            // collected for the admin check below. Duplicate ids are looked up and checked again.
            var roles = request.Ids.Select(x => _roleService.GetRole(x)).Select(x => x.CustomerId).ToList();

            // As with users, one role outside the caller's administered customers rejects the
            // whole batch with NoRights.
            if (roles.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x)))
                throw new ApiException(ApiStatusCode.CurrentUserNotAuthorized, ErrorCodes.GeneralErrors.NoRights, "NoRights");
        }
    }
}
