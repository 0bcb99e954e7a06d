using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.UserQuotas.Entities;

namespace TORTELIO.Storage.Server.Services.UserQuotas
{
    /// <summary>
    /// Storage quotas of customers, roles and users, and the space users take.
    /// </summary>
    public interface IUserQuotaService
    {
        UserQuota Get(long id);

        UserQuota Add(UserQuota quota);

        UserQuota Update(UserQuota quota);

        void Delete(long id);

        int Count(IEnumerable<int> customerIds, string query);

        /// <summary>
        /// A page of the customers' quotas; with loadUseCount each holds the number of its users.
        /// </summary>
        IEnumerable<CounterContainer<UserQuota>> List(IEnumerable<int> customerIds, int count, int offset, string query, bool loadUseCount);

        CustomerQuotaInfo GetCustomerQuota(Customer customer);

        void SetCustomerQuota(Customer customer, long quotaSize);

        void SetQuotaByRole(Role role, UserQuota quota, bool isQuotaDown);

        UserMetricsSummary GetUserMetrics(long userId, int customerId);

        void DeleteQuotaFromUser(long userId);
    }
}
