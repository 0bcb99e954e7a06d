/*
 * Contract for license codes and license data: lookup by user and product, by code, by customer,
 * or by machine and product; saving; status updates; and activation, which returns an int.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Licenses
{
    public interface ILicenseRepository
    {
        LicenseCode GetByUserId(long id, string productType);

        LicenseCode Save(LicenseCode item);

        LicenseCode GetByCode(string code);

        int Activate(string code);

        void UpdateStatus(LicenseData item);

        LicenseData Save(LicenseData item);

        List<LicenseData> Get(int customerId);

        List<LicenseData> Get(string machineId, string productType);

        LicenseData Get(string id);
    }
}
