/*
 * Builds the SAML2 service-provider configuration used for login. Settings come from the active
 * database record when there is one, otherwise from the Saml2 configuration section, and each
 * single value can also fall back to the "Saml2:key" configuration path. The signing certificate
 * comes from the stored pfx bytes, or else from a file. The identity provider's metadata is then
 * downloaded to fill in the allowed issuer, the sign-on and logout endpoints and the signature
 * validation certificates. Create blocks on that download and throws when the metadata URL is
 * missing, the descriptor is not read or no IdP signing certificate is currently valid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using ITfoxtec.Identity.Saml2.Util;
using ITfoxtec.Identity.Saml2.X509Certificate2Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Sso.Api.Host.Services
{
    public sealed class Saml2ConfigurationFactory : ISaml2ConfigurationFactory
    {
        private readonly IHttpClientFactory _clientFactory;
        private readonly IConfiguration _configuration;
        private readonly IAuthConfigurationService _authConfigurationService;
        private readonly ILogger _logger;

        public Saml2ConfigurationFactory(IHttpClientFactory clientFactory,
            IConfiguration configuration, IAuthConfigurationService authConfigurationService,
            ILoggerFactory loggerFactory)
        {
            _clientFactory = clientFactory;
            _configuration = configuration;
            _authConfigurationService = authConfigurationService;
            _logger = loggerFactory.CreateLogger<Saml2ConfigurationFactory>();
        }

        public Saml2ConfigurationContainer Create()
        {
            var config = new Saml2Configuration();
            // Settings and pfx come from a single source: the database record when an active one
            // exists, otherwise configuration, in which case the pfx bytes and password are null.
            var (saml2Settings, certificatePfx, certificatePassword) = LoadSourceSettings();

            config.Issuer = GetSetting(saml2Settings, "Issuer") ?? string.Empty;
            // When SignatureAlgorithm is not set, the library default already in config is kept.
            config.SignatureAlgorithm = GetSetting(saml2Settings, "SignatureAlgorithm") ?? config.SignatureAlgorithm;
            // Enum names are matched ignoring case; a missing or unparsable value falls back to no
            // revocation check and no certificate validation.
            config.RevocationMode = ParseEnum(saml2Settings, "RevocationMode", X509RevocationMode.NoCheck);
            config.CertificateValidationMode =
                ParseEnum(saml2Settings, "CertificateValidationMode", X509CertificateValidationMode.None);

            // Stored pfx bytes take priority; the file path in settings is tried only when those
            // bytes are absent or fail to load.
            var certificate = TryLoadCertificateFromDatabase(certificatePfx, certificatePassword)
                ?? TryLoadCertificateFromFile(saml2Settings);

            var certificateLoaded = certificate != null;
            if (certificateLoaded)
            {
                config.SigningCertificate = certificate;
                // Encryption and decryption each get a separate X509Certificate2 object
                // constructed from the signing certificate.
                config.EncryptionCertificate = new X509Certificate2(certificate);
                config.DecryptionCertificate = new X509Certificate2(certificate);
            }
            else
            {
                _logger.LogWarning("Saml2 сертификат не был загружен. Проверьте конфигурацию.");
            }

            // The service provider's own Issuer is the only audience added here, so an unset
            // Issuer adds an empty string.
            config.AllowedAudienceUris.Add(config.Issuer);

            var entityDescriptor = new EntityDescriptor();

            var idpMetadata = GetSetting(saml2Settings, "IdPMetadata");
            if (string.IsNullOrWhiteSpace(idpMetadata))
            {
                throw new InvalidOperationException("Не задан параметр Saml2:IdPMetadata");
            }

            _logger.LogInformation("Try load {Url}", idpMetadata);

            // Blocks the calling thread until the metadata has been fetched through the client
            // factory; a malformed URL throws from the Uri constructor before any request is made.
            entityDescriptor.ReadIdPSsoDescriptorFromUrlAsync(_clientFactory, new Uri(idpMetadata)).GetAwaiter().GetResult();

            if (entityDescriptor.IdPSsoDescriptor != null)
            {
                var singleSignOnServiceBinding = GetSetting(saml2Settings, "SingleSignOnServiceBinding");
                var singleLogoutServiceBinding = GetSetting(saml2Settings, "SingleLogoutServiceBinding");

                // The EntityId from the metadata becomes the allowed issuer of responses.
                config.AllowedIssuer = entityDescriptor.EntityId;
                SetSingleLogout(entityDescriptor, config, singleLogoutServiceBinding);
                SetSingleLogin(entityDescriptor, config, singleSignOnServiceBinding);

                // Certificates outside their validity period are skipped; if none are left, the
                // check below throws.
                foreach (var signingCertificate in entityDescriptor.IdPSsoDescriptor.SigningCertificates)
                {
                    if (signingCertificate.IsValidLocalTime())
                        config.SignatureValidationCertificates.Add(signingCertificate);
                }

                if (config.SignatureValidationCertificates.Count <= 0)
                    throw new Exception("The IdP signing certificates has expired.");

                var isSignAuthnRequestValue = GetSetting(saml2Settings, "IsSignAuthnRequest");
                // An explicit true or false in IsSignAuthnRequest wins. Otherwise the IdP's
                // WantAuthnRequestsSigned is used, and when neither is present the library default
                // stays. A value that is not a bool falls through to the metadata.
                if (!string.IsNullOrWhiteSpace(isSignAuthnRequestValue) && bool.TryParse(isSignAuthnRequestValue, out var isSignAuthnRequest))
                {
                    config.SignAuthnRequest = isSignAuthnRequest;
                }
                else if (entityDescriptor.IdPSsoDescriptor.WantAuthnRequestsSigned.HasValue)
                {
                    config.SignAuthnRequest = entityDescriptor.IdPSsoDescriptor.WantAuthnRequestsSigned.Value;
                }

                // Without a loaded certificate, signing is turned off even when the IdP or the
                // setting asks for it.
                if (!certificateLoaded && config.SignAuthnRequest)
                {
                    _logger.LogWarning("Saml2 AuthnRequest не будет подписан, так как сертификат не найден.");
                    config.SignAuthnRequest = false;
                }
            }
            else
            {
                throw new Exception("IdPSsoDescriptor not loaded from metadata.");
            }

            _logger.LogInformation("End configurate {Url}", idpMetadata);

            var container = new Saml2ConfigurationContainer
            {
                Configuration = config
            };

            var nameIdPolicyFormat = GetSetting(saml2Settings, "NameIDPolicyFormat");
            if (!string.IsNullOrWhiteSpace(nameIdPolicyFormat))
            {
                container.NameIDPolicyFormat = nameIdPolicyFormat;
            }

            var authnContextClassRef = GetSetting(saml2Settings, "AuthnContextClassRef");
            if (!string.IsNullOrWhiteSpace(authnContextClassRef))
            {
                container.AuthnContextClassRef = authnContextClassRef;
            }

            var comparisonTypes = GetSetting(saml2Settings, "ComparisonTypes");
            // This TryParse overload matches the enum name case-sensitively; unmatched text leaves
            // the container's default.
            if (!string.IsNullOrWhiteSpace(comparisonTypes) && Enum.TryParse(typeof(AuthnContextComparisonTypes), comparisonTypes, out var comparisonTypesValue))
            {
                container.ComparisonTypes = (AuthnContextComparisonTypes)comparisonTypesValue;
            }

            var createUserValue = GetSetting(saml2Settings, "CreateUser");
            if (!string.IsNullOrWhiteSpace(createUserValue) && bool.TryParse(createUserValue, out var createUser))
            {
                container.CreateUser = createUser;
            }

            // Assigned even when no value is found, so RedirectUrl can be null.
            container.RedirectUrl = GetSetting(saml2Settings, "RedirectUrl");

            return container;
        }

        /// <summary>
        /// Any exception while reading from the database falls back to configuration instead of
        /// failing Create. Database settings are placed in a case-insensitive dictionary so lookups
        /// such as "Issuer" match regardless of the stored key case.
        /// </summary>
        private (IDictionary<string, string> Settings, byte[] CertificatePfx, string CertificatePassword) LoadSourceSettings()
        {
            try
            {
                var dbConfig = _authConfigurationService.GetActiveSaml2();
                if (dbConfig != null)
                {
                    _logger.LogInformation("Saml2-конфигурация получена из БД (Timestamp: {Timestamp:o}).", dbConfig.Timestamp);
                    var settings = new Dictionary<string, string>(dbConfig.Saml2, StringComparer.OrdinalIgnoreCase);
                    return (settings, dbConfig.Pfx, dbConfig.PfxPassword);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при чтении Saml2-конфигурации из БД, используем appsettings");
            }

            _logger.LogInformation("Используем Saml2-конфигурацию из appsettings.json.");
            var settingsFromAppSettings = LoadSettingsFromAppSettings();
            return (settingsFromAppSettings, null, null);
        }

        /// <summary>
        /// A missing section yields an empty map, so every GetSetting call falls through to the
        /// Saml2:key configuration path.
        /// </summary>
        private Dictionary<string, string> LoadSettingsFromAppSettings()
        {
            var section = _configuration.GetSection("Saml2");
            if (!section.Exists())
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return section
                .GetChildren()
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank values count as missing. For example, if the map holds Issuer = "" and
        /// configuration has Saml2:Issuer = "sp", the result is "sp"; it is null when both are
        /// blank.
        /// </summary>
        private string GetSetting(IDictionary<string, string> settings, string key)
        {
            if (settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // fallback поддержка формата значений, задаваемого через переменные окружения/конфигурацию
            var fromConfig = _configuration[$"Saml2:{key}"];
            if (!string.IsNullOrWhiteSpace(fromConfig))
            {
                return fromConfig;
            }

            return null;
        }

        private TEnum ParseEnum<TEnum>(IDictionary<string, string> settings, string key, TEnum defaultValue)
            where TEnum : struct
        {
            var strValue = GetSetting(settings, key);
            if (!string.IsNullOrWhiteSpace(strValue) && Enum.TryParse<TEnum>(strValue, true, out var result))
            {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// Without a password the bytes load with default flags; with one, the key goes to the
        /// machine key set and is persisted. A load error is logged and returns null so the caller
        /// can try the file path.
        /// </summary>
        private X509Certificate2 TryLoadCertificateFromDatabase(byte[] pfxBytes, string password)
        {
            if (pfxBytes == null || pfxBytes.Length == 0)
            {
                return null;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(password))
                {
                    return new X509Certificate2(pfxBytes);
                }

                return new X509Certificate2(pfxBytes, password,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось загрузить Saml2 сертификат из БД");
                return null;
            }
        }

        /// <summary>
        /// The path is used as given when that file exists, otherwise it is resolved against the
        /// application base directory. A missing file or a load error returns null.
        /// </summary>
        private X509Certificate2 TryLoadCertificateFromFile(IDictionary<string, string> settings)
        {
            var pathToCertificate = GetSetting(settings, "SigningCertificateFile");
            if (string.IsNullOrWhiteSpace(pathToCertificate))
            {
                _logger.LogWarning("В конфигурации отсутствует путь до файла сертификата Saml2.");
                return null;
            }

            var resolvedPath = pathToCertificate;
            if (!File.Exists(resolvedPath))
            {
                resolvedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToCertificate);
            }

            if (!File.Exists(resolvedPath))
            {
                _logger.LogWarning("File not found {FileName}", resolvedPath);
                return null;
            }

            var passwordOfCertificate = GetSetting(settings, "SigningCertificatePassword");

            try
            {
                if (string.IsNullOrWhiteSpace(passwordOfCertificate))
                {
                    return CertificateUtil.Load(resolvedPath);
                }

                return CertificateUtil.Load(resolvedPath, passwordOfCertificate,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось загрузить сертификат Saml2 из файла {Path}", resolvedPath);
                return null;
            }
        }

        /// <summary>
        /// Starts with the first advertised logout endpoint, or null when there is none. If a
        /// binding is configured, it picks the endpoint whose Binding equals it; when several
        /// match, the last one wins.
        /// </summary>
        private static void SetSingleLogout(EntityDescriptor entityDescriptor, Saml2Configuration saml2Configuration,
            string singleLogoutServiceBinding)
        {
            var singleLogoutServices = entityDescriptor.IdPSsoDescriptor.SingleLogoutServices;
            var singleLogoutServicesList = singleLogoutServices as SingleLogoutService[]
                                           ?? singleLogoutServices.ToArray();

            saml2Configuration.SingleLogoutDestination = singleLogoutServicesList.FirstOrDefault()?.Location;

            if (!string.IsNullOrWhiteSpace(singleLogoutServiceBinding))
            {
                foreach (var sls in singleLogoutServicesList)
                {
                    // The configured binding is parsed as a Uri on each comparison, so a value
                    // that is not a valid URI throws here.
                    if (sls.Binding == new Uri(singleLogoutServiceBinding))
                        saml2Configuration.SingleLogoutDestination = sls.Location;
                }
            }
        }

        /// <summary>
        /// First() needs at least one sign-on service in the metadata and throws
        /// InvalidOperationException when the list is empty. The binding override then works as in
        /// SetSingleLogout, with the last match winning.
        /// </summary>
        private static void SetSingleLogin(EntityDescriptor entityDescriptor, Saml2Configuration saml2Configuration,
            string singleSignOnServiceBinding)
        {
            var singleSignOnServices = entityDescriptor.IdPSsoDescriptor.SingleSignOnServices;
            var singleSignOnServicesList = singleSignOnServices as SingleSignOnService[]
                                           ?? singleSignOnServices.ToArray();

            saml2Configuration.SingleSignOnDestination = singleSignOnServicesList.First().Location;

            if (!string.IsNullOrWhiteSpace(singleSignOnServiceBinding))
            {
                foreach (var sls in singleSignOnServicesList)
                {
                    if (sls.Binding == new Uri(singleSignOnServiceBinding))
                        saml2Configuration.SingleSignOnDestination = sls.Location;
                }
            }
        }
    }
}
