using System;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Services.Impl.Helpers.ASC.FederatedLogin.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl
{
    /// <summary>
    /// Asks the licence server (message setting "space.license.url", as LicensesController does)
    /// for the licence of this installation; it is valid when the server answers with a licence
    /// that has not ended. Any refusal or failure counts as no licence.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private readonly IMessageSettingsService _messageSettingsService;

        public LicenseService(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
        }

        public bool IsValid()
        {
            try
            {
                var url = _messageSettingsService.GetDefault("space.license.url", "https://licensing.example");
                var answer = RequestHelper.PerformRequest($"{url}/app/licenses/check", "application/json; charset=utf-8", "GET", null, null, 2000);
                var license = string.IsNullOrEmpty(answer) ? null : JsonConvert.DeserializeObject<License>(answer);
                return license != null && license.start_date <= DateTime.UtcNow && DateTime.UtcNow < license.end_date;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The licence names no modules of its own, so a valid licence covers them all.
        /// </summary>
        public bool IsAvailable(LicenseModules modules)
        {
            return IsValid();
        }
    }
}
