/*
 * Builds filter option lists for customers and role types, each entry carrying an id, a display
 * name and a role count. Customer options are paged through the customers service, and each one
 * gets its count from the role service. Role-type options are a fixed set of five entries whose
 * counts come from one role-service query.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Customers;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public class RoleFiltersService : IRoleFiltersService
    {
        private readonly ICustomersService _customersService;
        private readonly IRoleService _roleService;

        public RoleFiltersService(ICustomersService customersService, IRoleService roleService)
        {
            _customersService = customersService;
            _roleService = roleService;
        }
        /// <summary>
        /// Only the customers in the current page get counts, which are fetched in one call for
        /// their ids; a customer with no count entry gets 0. The returned sequence is lazy, so the
        /// per-customer lookup runs when the caller enumerates it.
        /// </summary>
        public IEnumerable<CatalogValue> GetCustomerFilter(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            var result = _customersService.List(customerIds, count, offset, like);
            if (result.FastAny())
            {
                var customerCounts = _roleService.GetCountByCustomers(result.Select(x=> x.Id));
                return result.Select(x =>
                {
                    return new CatalogValue
                    {
                        Id = x.Id,
                        Name = x.Title,
                        Count = customerCounts.FirstOrDefault(z => z.Entity == x.Id)?.Count ?? 0
                    };
                });
            }
            // An empty page returns an empty list without querying role counts.
            return new List<CatalogValue>();
        }

        /// <summary>
        /// Total for paging the same filter; it takes no count or offset.
        /// </summary>
        public int GetCustomerFilterCount(IEnumerable<int> customerIds, string like)
        {
            return _customersService.Count(customerIds, like);
        }

        public IEnumerable<CatalogValue> GetRoleTypeFilter(IEnumerable<int> customerIds, bool isUserCount)
        {
            // isUserCount selects which role-service query supplies the counts. ToList runs that
            // query once for the five lookups below.
            var counter = isUserCount ? _roleService.GetRoleTypes(customerIds).ToList() : _roleService.GetCountByRoleType(customerIds).ToList();

            var result = new List<CatalogValue>(4);
            {
                // Ids are fixed numbers, not RoleType values, and the entries are listed in the
                // order 2, 0, 1, 3, 4. A role type missing from the query result gets a count of
                // 0.
                result.Add(new CatalogValue
                {
                    Name = "Супер-админ",
                    Id = 2,
                    Count = counter.FirstOrDefault(x => x.Entity == RoleType.SuperAdmin)?.Count ?? 0
                });
                result.Add(new CatalogValue
                {
                    Name = "Пользователь",
                    Id = 0,
                    Count = counter.FirstOrDefault(x => x.Entity == RoleType.User)?.Count ?? 0
                });
                result.Add(new CatalogValue
                {
                    Name = "Админ",
                    Id = 1,
                    Count = counter.FirstOrDefault(x => x.Entity == RoleType.Admin)?.Count ?? 0
                });
                result.Add(new CatalogValue
                {
                    Name = "Гость",
                    Id = 3,
                    Count = counter.FirstOrDefault(x => x.Entity == RoleType.Agent)?.Count ?? 0
                });
                result.Add(new CatalogValue
                {
                    Name = "Все",
                    Id = 4,
                    Count = counter.FirstOrDefault(x => x.Entity == RoleType.All)?.Count ?? 0
                });
            }

            return result;
        }

        /// <summary>
        /// Fixed at 5, the number of entries GetRoleTypeFilter adds; the two must change together.
        /// </summary>
        public int GetRoleTypeFilterCount()
        {
            return 5;
        }
    }
}
