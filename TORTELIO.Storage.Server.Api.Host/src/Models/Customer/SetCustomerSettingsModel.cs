/*
 * Targets one customer by int id and carries a settings model together with a customer setting
 * type.
 */
using TORTELIO.Storage.Server.Contracts.ServerSettings;

namespace TORTELIO.Storage.Server.Api.Host.Models.Customer
{
    public class SetCustomerSettingsModel
    {
        public int CustomerId { get; set; }
            
        public CustomerSettingType Type { get; set; }
            
        public ServerSettingsModel Settings { get; set; }
    }
}
