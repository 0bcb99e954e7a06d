/*
 * Adds role filters, a role sort field and an optional sort order to the base paged request.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.Roles
{
    public class GetFilteredRolesListRequest : BasePagedRequest
    {
        public RoleFilters Filters { get; set; }
        
        public RoleSortField SortField { get; set; }
        
        /// <summary>
        /// SortOrder is nullable, so leaving it out gives null rather than 0.
        /// </summary>
        public int? SortOrder { get; set; }
    }
}
