/*
 * Storage contract for tenant tariff records: save or update one, list by tenant id, list today's
 * test tariffs, and list by a day count.
 */
using System.Collections.Generic;
using TORTELIO.Payments.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    public interface ITenantsTariffRepository
    {
        TenantsTariffModel Update(TenantsTariffModel item);
        List<TenantsTariffModel> GetTariffByTenantId(int tenant);
        TenantsTariffModel Save(TenantsTariffModel item);
        List<TenantsTariffModel> GetTestTariffToday();
        List<TenantsTariffModel> GetByStamp(int days);
    }
}
