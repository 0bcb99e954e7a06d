/*
 * Supplies the option lists and totals for the user-history filter panels: which users and which
 * actions to filter by. The user list and its count go to the user repository with the same
 * customer ids, query and like-search setting. The count is kept in the shared counter cache under
 * a key built from the ids and query. The action list is an in-memory dictionary, sorted by name
 * and filtered by a case-insensitive substring match, and its count applies the same match so
 * totals agree with the pages.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public class UserHistoryFiltersService : IUserHistoryFiltersService
    {
        private readonly ICache<string, CounterContainer> _counterCache;
        private readonly IUserRepository _usersRepository;
        private readonly ISecuritySettings _securitySettings;
        /// <summary>
        /// Loaded once per service instance when it is constructed; both action methods read it,
        /// and nothing here changes it.
        /// </summary>
        private Dictionary<long, string> _listOfActions = UserActionsHelper.ListOfActions();

        public UserHistoryFiltersService(ICache<string, CounterContainer> counterCache, IUserRepository usersRepository, ISecuritySettings securitySettings)
        {
            _counterCache = counterCache;
            _usersRepository = usersRepository;
            _securitySettings = securitySettings;
        }

        public IEnumerable<CatalogValue> GetUsersFilter(IEnumerable<int> customerIds, int count, int offset, string query)
        {
            // The page and the count below search the query under the same like-search setting.
            var users = _usersRepository.Get(new UserListConditions
            {
                CustomerIds = customerIds?.ToList(),
                Offset = offset,
                Count = count,
                Query = query,
                CanLikeSearch = _securitySettings.CanLikeSearch
            });

            return users.Select(x => new CatalogValue {Id = x.Id, Name = x.Name});
        }

        public int GetUsersFilterCount(IEnumerable<int> customerIds, string query)
        {
            // Null ids join as empty and a null query concatenates as empty. For example, ids [1]
            // with "an" give "users_1_an".
            var cacheKey = "users_" + string.Join("_", customerIds ?? new int[0]) + "_" + query;

            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            // Unlike the page query, no offset or count is set, so this counts every match.
            var count = _usersRepository.Count(new UserListConditions
            {
                CustomerIds = customerIds?.ToList(),
                Query = query,
                CanLikeSearch = _securitySettings.CanLikeSearch
            });
            var value = new CounterContainer {Count = count};
            _counterCache.SetValue(cacheKey, value);

            return value.Count;
        }

        public IEnumerable<CatalogValue> GetUserActionsFilter(int count, int offset, string query)
        {
            // Actions are sorted by their display name, and the dictionary key becomes the option
            // id.
            IEnumerable<CatalogValue> catalogValue = _listOfActions.OrderBy(x => x.Value).Select(
                    (x) => new CatalogValue {Id = x.Key, Name = x.Value});
            
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Both sides are lowercased, so "Log" matches "login". The filtered list is
                // materialized before paging.
                catalogValue = catalogValue.Where(x => x.Name.ToLower().Contains(query.ToLower())).ToList();
            }

            // Paging runs after sorting and filtering. An offset past the end yields an empty
            // sequence.
            return catalogValue.Skip(offset).Take(count);
        }

        public int GetUserActionsFilterCount(string query)
        {
            // A blank or whitespace query counts every action, matching the unfiltered page list.
            // The count is computed each time rather than cached.
            if (!string.IsNullOrWhiteSpace(query))
            {
                return _listOfActions.Where(x => x.Value.ToLower().Contains(query.ToLower())).Count();
            }

            return _listOfActions.Count;
        }
    }
}
