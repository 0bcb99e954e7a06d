/*
 * Values for the user-history filters. The users filter is scoped to customers; the actions filter
 * is not. Count, offset and query are required, with no defaults.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public interface IUserHistoryFiltersService
    {
        IEnumerable<CatalogValue> GetUsersFilter(IEnumerable<int> customerIds, int count, int offset, string query);

        int GetUsersFilterCount(IEnumerable<int> customerIds, string query);

        IEnumerable<CatalogValue> GetUserActionsFilter(int count, int offset, string query);

        int GetUserActionsFilterCount(string query);
    }
}
