/*
 * Declares getting and saving a CustomerSetting, keyed by an int customer id.
 */
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Server.Dal.Settings
{
    public interface ICustomerSettingsRepository
    {
        CustomerSetting Get(int customerId);

        CustomerSetting Save(CustomerSetting settings);
    }
}
