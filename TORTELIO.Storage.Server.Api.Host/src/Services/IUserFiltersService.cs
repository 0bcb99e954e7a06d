/*
 * Every filter is limited to the given customer ids. Paged filters take count and offset, with
 * offset defaulting to 0, plus an optional text filter named like or query. Each has a Count
 * companion that takes the same filter so callers can page. Email status, gender, user status and
 * user type take only customer ids and have no paging or text filter.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    /// <summary>
    /// Values and counts of the user list's filters, within the given customers.
    /// </summary>
    public interface IUserFiltersService
    {
        IEnumerable<CatalogValue> GetCustomerFilter(IEnumerable<int> customerIds, int count, int offset = 0, string like = null);

        int GetCustomerFilterCount(IEnumerable<int> customerIds, string like = null);

        IEnumerable<CatalogValue> GetEmailStatusFilter(IEnumerable<int> customerIds);

        IEnumerable<CatalogValue> GetGenderFilter(IEnumerable<int> customerIds);

        IEnumerable<CatalogValue> GetPositionFilter(IEnumerable<int> customerIds, int count, int offset = 0, string like = null);

        int GetPositionFilterCount(IEnumerable<int> customerIds, string like = null);

        IEnumerable<CatalogValue> GetQuotaFilter(IEnumerable<int> customerIds, int count, int offset = 0, string query = null);

        /// <summary>
        /// The order differs from the other count methods: query comes first, and customerIds is
        /// optional with a default of null, so positional callers must keep this order.
        /// </summary>
        int GetQuotaFilterCount(string query = null, IEnumerable<int> customerIds = null);

        IEnumerable<CatalogValue> GetRolesFilter(IEnumerable<int> customerIds, int count, int offset = 0, string query = null);

        int GetRolesFilterCount(IEnumerable<int> customerIds, string query = null);

        IEnumerable<CatalogValue> GetSupervisorFilter(IEnumerable<int> customerIds, int count, int offset = 0, string like = null);

        int GetSupervisorFilterCount(IEnumerable<int> customerIds, string like = null);

        IEnumerable<CatalogValue> GetUserStatusFilter(IEnumerable<int> customerIds);

        IEnumerable<CatalogValue> GetUserTypeFilter(IEnumerable<int> customerIds);
    }
}
