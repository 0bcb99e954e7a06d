/*
 * Exposes HTTP endpoints under api/v1/Role to read, list, create, update, delete and re-parent
 * roles for the caller's customer. Reads go through the role repository or the customers service,
 * using the inherited CurrentUser for scope. Every write first requires an admin caller and
 * answers 406 otherwise. Callers who are not super-admins are further limited to their own
 * customer's roles and cannot touch super-admin roles. MapRoleModel turns counted roles into
 * response models stamped with the caller's customer id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Models.Roles;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Customers;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Unauthenticated requests are rejected before any action runs, so each action can read
    /// CurrentUser.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class RoleController : BaseController
    {
        private readonly ICustomersService _customersService;
        private readonly IRoleRepository _roleRepository;
       
        public RoleController(ICustomersService customersService,
                    IRoleRepository roleRepository)
        {
            _customersService = customersService;
            _roleRepository = roleRepository;
        }       
        [HttpGet]
        [Route("")]
        public IActionResult Get()
        {
            return Ok(_roleRepository.GetByUser(CurrentUser));
        }

        [HttpGet]
        [Route("Info")]
        public IActionResult Getinfo([FromQuery]long id)
        {
            // The single id is wrapped in an array as the id filter, with a null name filter, and
            // the caller's customer id is passed along; only the first match is used.
            var role = _roleRepository.RolesWithUsersCount(CurrentUser.CustomerId, new[] { id }, null).FirstOrDefault();

            if (role == null) return BadRequest($"Role with id {id} not founded");
            var response = MapRoleModel(role, CurrentUser.CustomerId);
			
            // The parent name needs a second lookup by id; if that parent is not found, ParentName
            // stays null and the role is still returned.
            if (response.ParentId.HasValue)
                response.ParentName = _roleRepository.Get(new List<long> { response.ParentId.Value }).FirstOrDefault()?.Name;
			
            return Ok(response);
        }

        [HttpGet]
        [Route("List")]
        public IActionResult GetList(string like = null, int offset = 0, int? count = null)
        {
            var result = _customersService.GetAvailableRoles(CurrentUser, like);
            
            // Offset is applied only together with count: offset=10, count=5 returns items 11 to
            // 15, while a missing count returns the whole list and ignores offset.
            if (count != null) result = result.Skip(offset).Take(count.Value).ToList();
           
            return Ok(result);
        }

        [HttpGet]
        [Route("ListWithCounter")]
        public IActionResult GetListWithCounter(string like = null)
        {
            // Non-admins get 406 Not Acceptable here and in every write action below, not 403.
            if (!CurrentUser.IsAdmin())
                return StatusCode(406);

            var roles = _roleRepository.RolesWithUsersCount(CurrentUser.CustomerId, null, like);
            return Ok(roles.Select(x => MapRoleModel(x, CurrentUser.CustomerId)).ToList());
        }

        [HttpPost]
        [Route("")]
        public IActionResult Add([FromBody]Role role)
        {
            if (!CurrentUser.IsAdmin()) return StatusCode(406);
            // Only a super-admin may create a super-admin role; this is checked before the body is
            // changed.
            if (role.Type == RoleType.SuperAdmin && !CurrentUser.IsSuperAdmin()) return BadRequest("Can not add super user role");
            var user = CurrentUser;
            // Any customer id sent in the body is replaced by the caller's, so the new role
            // belongs to the caller's customer.
            role.CustomerId = user.CustomerId;
            if (!user.IsAdmin())  role.Type = RoleType.Simple;
            role.CustomerId = user.CustomerId;
            role = _roleRepository.Save(role);
            
            if (!user.IsAdmin())  _roleRepository.AddUserRole(user.Id, role.Id);
            return Ok(role);
        }

        [HttpPost]
        [Route("FilteredList")]
        public IActionResult GetFilteredList([FromBody]GetFilteredRolesListRequest request)
        {
            // The body is null when it is missing or cannot be bound to the request type.
            if (request == null)
            {
                return BadRequest("Request can not be empty");
            }

            // The customer filter comes from the caller, never from the request. Filters and its
            // ranges are null-propagated, so an absent block leaves each option null.
            var options = new RoleListOptionsExtended
            {
                Query = request.Query,
                CustomerIds = new List<int> { CurrentUser.CustomerId },
                
                UserIds = request.Filters?.UserIds,
                
                ParentIds = request.Filters?.ParentIds, 
                FromRange = request.Filters?.Range?.From,
                ToRange = request.Filters?.Range?.To,
                
                Offset = request.Offset,
                Count = request.Count,
                
                SortField = request.SortField,
                SortOrder = request.SortOrder,
                
                ChangeFrom = request.Filters?.ChangeRange?.From,
                ChangeTo = request.Filters?.ChangeRange?.To,
                
                CreateFrom = request.Filters?.CreateRange?.From,
                CreateTo = request.Filters?.CreateRange?.To
            };


            var response = new GetFilteredRolesListResponse();
            // The total is counted with the same options as the page fetched with Offset and
            // Count, so clients can page through the results.
            response.TotalCount = _roleRepository.GetRoleInfoCount(options);
            response.Roles = _roleRepository.GetRoleInfo(options).Select(x=> new Models.Roles.RoleInfo
            {
                Name = x.Name,
                ChangeDate = x.ChangeDate,
                DateOfCreate = x.DateOfCreate,
                Id = x.Id,
                UserCount = x.UserCount
            }).ToList();

            return Ok(response);
        }
        

        [HttpPost]
        [Route("Update")]
        public IActionResult Update([FromBody]Role[] roles)
        {
            if (!CurrentUser.IsAdmin()) return StatusCode(406);
            var user = CurrentUser;
            if (!user.IsSuperAdmin())
            {
                if (roles.Any(x => x.Type == RoleType.SuperAdmin)) return BadRequest("Can not set super user role");
                // Existing roles are loaded by the submitted ids; one foreign or super-admin role
                // rejects the whole batch with 406 before anything is saved.
                var existing = _roleRepository.Get(roles.Select(x => x.Id).ToList());
                if (existing.Any(x => x.CustomerId != user.CustomerId || x.Type == RoleType.SuperAdmin))
                    return StatusCode(406);
                foreach (var role in roles)
                {
                    // Non-super-admins always write their own customer id into each submitted
                    // role.
                    role.CustomerId = user.CustomerId;
                }
            }
            // Super-admins skip all checks above; roles are saved one at a time in array order.
            foreach (var role in roles)
            {
                _roleRepository.Update(role);
            }

            return Ok();
        }
        
        [HttpPost]
        [Route("Delete")]
        public IActionResult Delete([FromBody]long[] roleIds)
        {
            if (!CurrentUser.IsAdmin()) return StatusCode(406);
            // This uses the same ownership check as Update; then all ids are deleted in one
            // repository call.
            if (!CurrentUser.IsSuperAdmin())
            {
                var existing = _roleRepository.Get(roleIds.ToList());
                if (existing.Any(x => x.CustomerId != CurrentUser.CustomerId || x.Type == RoleType.SuperAdmin))
                    return StatusCode(406);
            }
            _roleRepository.Delete(roleIds);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("ChangeParent")]
        public IActionResult Update([FromBody]ChangeParentRoleRequest request)
        {
            if (!CurrentUser.IsAdmin()) return StatusCode(406);

            var user = CurrentUser;
            var roles = _roleRepository.Get(request.RoleIds);
            
            foreach (var role in roles)
            {
                // A non-super-admin's roles from other customers are skipped silently, and the
                // response is still 200.
                if (!user.IsSuperAdmin() && role.CustomerId != user.CustomerId) continue;
                role.ParentId = request.ParentId;
                _roleRepository.Update(role);
            }
            
            return Ok();
        }

        /// <summary>
        /// The customer id comes from the caller, not the role; Timestamp maps to CreateOfDate and
        /// Count maps to Counter.
        /// </summary>
        private static RoleModel MapRoleModel(RoleWithCounter role, int customerId)
        {
            return new RoleModel
            {
                Id = role.Id,
                Name =  role.Name,
                ParentId = role.ParentId,
                CreateOfDate =  role.Timestamp,
                ChangeDate = role.ChangeDate,
                Type = role.Type,
                Counter =  role.Count,
                CustomerId =  customerId
            };
        }
    }
}
