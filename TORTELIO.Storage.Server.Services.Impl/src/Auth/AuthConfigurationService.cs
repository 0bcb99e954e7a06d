/*
 * Reads the one active Saml2 configuration from the repository. Its stored JSON map becomes
 * settings keyed within the section, returned with the stored Pfx data and the time of the read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Auth.Entities;
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public class AuthConfigurationService : IAuthConfigurationService
    {
        private const string Saml2Prefix = "Saml2:";

        private readonly IAuthConfigurationRepository _repository;

        public AuthConfigurationService(IAuthConfigurationRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The settings are stored as JSON under their configuration keys ("Saml2:Issuer") and
        /// are given by key within the section ("Issuer").
        /// </summary>
        public Saml2AuthConfiguration GetActiveSaml2()
        {
            var item = _repository.GetActiveByType(AuthConfigurationType.Saml2);
            if (item == null)
                return null;

            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null Json, or JSON that reads as null, gives an empty map rather than an
            // exception.
            var stored = JsonConvert.DeserializeObject<Dictionary<string, string>>(item.Json ?? "{}") ?? new Dictionary<string, string>();
            foreach (var pair in stored)
            {
                // Prefix removal ignores case, so "saml2:Issuer" becomes "Issuer". Keys also
                // compare case-insensitively, so "Saml2:Issuer" and "Issuer" land on one entry,
                // and the later pair wins.
                var key = pair.Key.StartsWith(Saml2Prefix, StringComparison.OrdinalIgnoreCase) ? pair.Key.Substring(Saml2Prefix.Length) : pair.Key;
                settings[key] = pair.Value;
            }

            return new Saml2AuthConfiguration
            {
                Saml2 = settings,
                Pfx = item.Pfx,
                PfxPassword = item.PfxPassword,
                Timestamp = DateTime.UtcNow
            };
        }
    }
}
