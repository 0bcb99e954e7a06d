/*
 * Loads, lists and stores per-customer settings, each kept as a JSON string in the customer
 * settings repository under the customer id. Get deserializes the stored JSON and supplies a
 * directory section with the default mapping when none is stored. GetAll runs Get for every
 * customer the customer repository returns, and Save serializes a model back under the id.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Settings
{
    /// <summary>
    /// Settings of each customer, kept as JSON in "CustomerSettings". A customer without stored
    /// directory settings gets them switched off with the default attribute mapping.
    /// </summary>
    public class CustomerSettingsService : ICustomerSettingsService
    {
        private readonly ICustomerSettingsRepository _customerSettingsRepository;
        private readonly ICustomerRepository _customerRepository;

        public CustomerSettingsService(ICustomerSettingsRepository customerSettingsRepository, ICustomerRepository customerRepository)
        {
            _customerSettingsRepository = customerSettingsRepository;
            _customerRepository = customerRepository;
        }

        public CustomerSettingDataModel Get(int customerId)
        {
            // A customer with no stored row, or a row whose Json is null, falls through to a new
            // default model.
            var json = _customerSettingsRepository.Get(customerId)?.Json;
            var settings = (string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<CustomerSettingDataModel>(json))
                           ?? new CustomerSettingDataModel();
            // Only a wholly missing Ldap section is replaced; a stored section whose Mapping is
            // null or partly filled is returned as stored, and the new section's other fields keep
            // their defaults.
            settings.Ldap ??= new LdapSettingsModel { Mapping = GetDefaultLdapMapFields() };
            return settings;
        }

        public IEnumerable<CustomerWithSettings> GetAll()
        {
            // Each customer costs its own settings lookup through Get, and ToList runs them all
            // here rather than when the caller enumerates the result.
            return _customerRepository.All()
                .Select(customer => new CustomerWithSettings { Customer = customer, Settings = Get(customer.Id) })
                .ToList();
        }

        public void Save(int customerId, CustomerSettingDataModel settings)
        {
            // The model is serialized whole, so the caller must pass every field to keep; nothing
            // from the previous JSON is merged in here.
            _customerSettingsRepository.Save(new CustomerSetting
            {
                CustomerId = customerId,
                Json = JsonConvert.SerializeObject(settings)
            });
        }

        /// <summary>
        /// The attributes the directory provider reads when a mapping names none.
        /// </summary>
        public LdapFieldsMappingModel GetDefaultLdapMapFields()
        {
            // A new instance is built on each call, so changing one customer's mapping never
            // alters the defaults another customer receives.
            return new LdapFieldsMappingModel
            {
                Login = "samaccountname",
                PrincipalName = "userprincipalname",
                FirstName = "givenname",
                SecondName = "sn",
                Email = "mail",
                Phone = "mobile",
                AdditionalPhoneNumber = "telephonenumber",
                Notes = "description"
            };
        }
    }
}
