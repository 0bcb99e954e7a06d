/*
 * Returns role-type filter values for the given customers; the count method takes no customer ids.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public interface IRoleFiltersService
    {
        IEnumerable<CatalogValue> GetRoleTypeFilter(IEnumerable<int> customerIds, bool isUserCount);

        int GetRoleTypeFilterCount();
    }
}
