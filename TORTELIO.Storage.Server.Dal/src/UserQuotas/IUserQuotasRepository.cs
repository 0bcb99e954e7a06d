/*
 * Declares user quotas and their usage metrics. Quotas are added, updated, deleted and listed, and
 * set as defaults overall or per customer. A user's quota can be assigned or removed, and metrics
 * can be read, added or calculated.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;

namespace TORTELIO.Storage.Server.Dal.UserQuotas
{
    public interface IUserQuotasRepository
    {
        UserQuota Add(UserQuota quota);

        CustomerQuotaMetrics GetMetricsByCustomer(int customerId);

        UserMetrics AddMetrics(UserMetrics metrics);

        UserMetrics CalculateMetrics(long userId, List<long> excludeFolders);

        void Delete(long id);

        UserQuota Get(long id);

        IEnumerable<UserQuota> GetAll();

        UserMetrics GetMetricsByUser(long userId);

        IEnumerable<CounterContainer<long>> GetUsersCount(IEnumerable<long> ids, IEnumerable<int> customerIds);

        void SetByDefaultQuota(long quotaId);

        void SetByDefaultQuotaByCustomer(long quotaId, int customerId);

        /// <summary>
        /// RegistrationService.AddUserByAdmin calls this when a request carries a QuotaId, after
        /// the new user is saved.
        /// </summary>
        void SetUserQuota(long quotaId, long userId);

        UserQuota Update(UserQuota quota);

        void DeleteQuotaFromUser(long userId);
    }
}
