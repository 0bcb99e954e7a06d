/*
 * Pairs a customer with its settings model, and either may be null unless the code that builds it
 * sets both.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    public class CustomerWithSettings
    {
        public Customer Customer { get; set; }
        public CustomerSettingDataModel Settings { get; set; }
    }
}
