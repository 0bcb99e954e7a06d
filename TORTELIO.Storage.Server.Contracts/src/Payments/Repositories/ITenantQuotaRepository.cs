/*
 * GetTariffByTenantId returns a list for a tenant, while GetByTenantId returns a single
 * TenantQuota; Save returns the quota.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    public interface ITenantQuotaRepository
    {
        List<TenantQuota> GetByStamp(int days);
        List<TenantQuota> GetTestTariffToday();
        List<TenantQuota> GetTariffByTenantId(int tenant);
        TenantQuota GetByTenantId(int id);
        TenantQuota Save(TenantQuota item);
    }
}
