using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Settings
{
    /// <summary>
    /// Settings of each customer: directory sign-in, SMTP, password rules, IP filters.
    /// </summary>
    public interface ICustomerSettingsService
    {
        CustomerSettingDataModel Get(int customerId);

        IEnumerable<CustomerWithSettings> GetAll();

        void Save(int customerId, CustomerSettingDataModel settings);

        LdapFieldsMappingModel GetDefaultLdapMapFields();
    }
}
