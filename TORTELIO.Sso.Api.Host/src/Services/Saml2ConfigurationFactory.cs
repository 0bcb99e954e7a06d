/*
 * Builds the SAML2 service-provider configuration plus authentication-request options, and caches
 * the result. Create serves the cached container while it is younger than the TTL. Otherwise it
 * rebuilds under a lock and falls back to the last good container if the rebuild throws.
 * BuildContainer reads key/value settings from the auth configuration service, with PFX bytes, or
 * from the Saml2 configuration section, and GetSetting falls back to that section key by key. It
 * then loads the signing certificate, downloads the IdP metadata and picks SSO and logout
 * endpoints by binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using ITfoxtec.Identity.Saml2.Util;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services.Auth;
using AuthnContextComparisonTypes = ITfoxtec.Identity.Saml2.Schemas.AuthnContextComparisonTypes;

namespace TORTELIO.Sso.Api.Host.Services;

/// <summary>
/// Pairs the library configuration with per-request options. Unless settings override them, it uses
/// the email NameID format and the PasswordProtectedTransport context class, and every flag is
/// false.
/// </summary>
public sealed class Saml2ConfigurationContainer
{
    public Saml2Configuration Configuration { get; set; }

    /// <summary>
    /// Stays null unless the ComparisonTypes setting parses.
    /// </summary>
    public AuthnContextComparisonTypes? ComparisonTypes { get; set; }

    public string NameIDPolicyFormat { get; set; } = NameIdentifierFormats.Email.OriginalString;

    public string AuthnContextClassRef { get; set; } = AuthnContextClassTypes.PasswordProtectedTransport.OriginalString;

    public string RedirectUrl { get; set; }

    public bool CreateUser { get; set; } = false;

    public bool AllowCreate { get; set; } = false;

    public bool ForceAuthn { get; set; } = false;

    public bool IsPassive { get; set; } = false;
}

public sealed class Saml2ConfigurationFactory : ISaml2ConfigurationFactory
{
    private readonly IHttpClientFactory _clientFactory;
    private readonly IConfiguration _configuration;
    private readonly IAuthConfigurationService _authConfigurationService;
    private readonly ILogger _logger;
    /// <summary>
    /// _sync serializes rebuilds. The fast path in Create reads _cached and _cachedAtUtc without
    /// it.
    /// </summary>
    private readonly object _sync = new();
    private Saml2ConfigurationContainer? _cached;
    private DateTime _cachedAtUtc;
    /// <summary>
    /// Defaults to 10 minutes. BuildContainer replaces it when MetadataCacheMinutes holds a
    /// positive integer.
    /// </summary>
    private TimeSpan _cacheTtl = TimeSpan.FromMinutes(10);

    public Saml2ConfigurationFactory(
        IHttpClientFactory clientFactory,
        IConfiguration configuration,
        IAuthConfigurationService authConfigurationService,
        ILoggerFactory loggerFactory)
    {
        _clientFactory = clientFactory;
        _configuration = configuration;
        _authConfigurationService = authConfigurationService;
        _logger = loggerFactory.CreateLogger<Saml2ConfigurationFactory>();
    }

    public Saml2ConfigurationContainer Create()
    {
        // Copying to a local means the null check and the return see the same container, even if
        // another thread swaps _cached in between.
        var currentCache = _cached;
        if (currentCache != null && DateTime.UtcNow - _cachedAtUtc < _cacheTtl)
        {
            return currentCache;
        }

        lock (_sync)
        {
            // This is checked again because another thread may have rebuilt the cache while this
            // one waited for the lock.
            if (_cached != null && DateTime.UtcNow - _cachedAtUtc < _cacheTtl)
            {
                return _cached;
            }

            try
            {
                var built = BuildContainer();
                _cached = built;
                _cachedAtUtc = DateTime.UtcNow;
                return built;
            }
            catch (Exception ex)
            {
                // If a refresh fails, the old container is served and _cachedAtUtc is left
                // unchanged, so the next call tries to rebuild again. Only a failure with nothing
                // cached yet reaches the caller.
                if (_cached != null)
                {
                    _logger.LogWarning(ex, "Не удалось обновить Saml2-конфигурацию, используем последний успешный кэш.");
                    return _cached;
                }

                throw;
            }
        }
    }

    private Saml2ConfigurationContainer BuildContainer()
    {
        var configuration = new Saml2Configuration();
        var (settings, pfxBytes, pfxPassword) = LoadSourceSettings();

        // Issuer becomes empty when unset; the same value is registered as an allowed audience
        // below.
        configuration.Issuer = GetSetting(settings, "Issuer") ?? string.Empty;
        configuration.SignatureAlgorithm = GetSetting(settings, "SignatureAlgorithm") ?? configuration.SignatureAlgorithm;
        // Missing or unparsable values fall back to NoCheck and None. Names are matched
        // case-insensitively.
        configuration.RevocationMode = ParseEnum(settings, "RevocationMode", X509RevocationMode.NoCheck);
        configuration.CertificateValidationMode = ParseEnum(settings, "CertificateValidationMode", X509CertificateValidationMode.None);

        // A certificate from the stored PFX bytes wins; the file is tried only if that yields
        // null.
        var certificate =
            TryLoadCertificateFromDatabase(pfxBytes, pfxPassword)
            ?? TryLoadCertificateFromFile(settings);

        var hasCertificate = certificate != null;
        // One certificate serves for signing, encryption and decryption.
        if (hasCertificate)
        {
            configuration.SigningCertificate = certificate;
            configuration.EncryptionCertificate = certificate;
            configuration.DecryptionCertificate = certificate;
        }
        else
        {
            _logger.LogWarning("Saml2 сертификат не был загружен. Проверьте конфигурацию.");
        }

        configuration.AllowedAudienceUris.Add(configuration.Issuer);

        var entityDescriptor = new EntityDescriptor();
        var idpMetadata = GetSetting(settings, "IdPMetadata");
        // Without a metadata URL the build fails. Create then rethrows, or serves the previous
        // cache if one exists.
        if (string.IsNullOrWhiteSpace(idpMetadata))
        {
            throw new InvalidOperationException("Не задан параметр Saml2:IdPMetadata");
        }

        _logger.LogInformation("Try load {Url}", idpMetadata);
        // This blocks on the asynchronous metadata download. Network or parse errors propagate out
        // of BuildContainer.
        entityDescriptor.ReadIdPSsoDescriptorFromUrlAsync(_clientFactory, new Uri(idpMetadata))
            .GetAwaiter().GetResult();
        if (entityDescriptor.IdPSsoDescriptor != null)
        {
            var singleSignOnServiceBinding = GetSetting(settings, "SingleSignOnServiceBinding");
            var singleLogoutServiceBinding = GetSetting(settings, "SingleLogoutServiceBinding");

            configuration.AllowedIssuer = entityDescriptor.EntityId;
            SetSingleLogout(entityDescriptor, configuration, singleLogoutServiceBinding);
            SetSingleLogin(entityDescriptor, configuration, singleSignOnServiceBinding);

            // Only IdP signing certificates valid at the current local time are trusted. If
            // metadata lists just one expired certificate, the build throws below.
            foreach (var signCert in entityDescriptor.IdPSsoDescriptor.SigningCertificates)
            {
                if (signCert.IsValidLocalTime())
                {
                    configuration.SignatureValidationCertificates.Add(signCert);
                }
            }

            if (configuration.SignatureValidationCertificates.Count <= 0)
            {
                throw new Exception("The IdP signing certificates has expired.");
            }

            // An explicit boolean setting wins. Otherwise the IdP's WantAuthnRequestsSigned is
            // used, and if neither is present the library default is kept.
            var signAuthnRequestSetting = GetSetting(settings, "IsSignAuthnRequest");
            if (!string.IsNullOrWhiteSpace(signAuthnRequestSetting) && bool.TryParse(signAuthnRequestSetting, out var signAuthnRequest))
            {
                configuration.SignAuthnRequest = signAuthnRequest;
            }
            else if (entityDescriptor.IdPSsoDescriptor.WantAuthnRequestsSigned.HasValue)
            {
                configuration.SignAuthnRequest = entityDescriptor.IdPSsoDescriptor.WantAuthnRequestsSigned.Value;
            }

            // Signing needs this service's own certificate, so without one signing is switched off
            // and a warning is logged.
            if (!hasCertificate && configuration.SignAuthnRequest)
            {
                _logger.LogWarning("Saml2 AuthnRequest не будет подписан, так как сертификат не найден.");
                configuration.SignAuthnRequest = false;
            }
        }
        else
        {
            throw new Exception("IdPSsoDescriptor not loaded from metadata.");
        }
        _logger.LogInformation("End configurate {Url}", idpMetadata);

        // This is read here but applied after the container exists. A blank value keeps the
        // container default.
        var authnContextClassRef = GetSetting(settings, "AuthnContextClassRef");
        var container = new Saml2ConfigurationContainer
        {
            Configuration = configuration
        };

        var nameIdPolicyFormat = GetSetting(settings, "NameIDPolicyFormat");
        if (!string.IsNullOrWhiteSpace(nameIdPolicyFormat))
        {
            container.NameIDPolicyFormat = nameIdPolicyFormat;
        }

        if (!string.IsNullOrWhiteSpace(authnContextClassRef))
        {
            container.AuthnContextClassRef = authnContextClassRef;
        }

        var comparisonTypes = GetSetting(settings, "ComparisonTypes");
        // The non-generic Enum.TryParse is case-sensitive, so the value must match the enum member
        // name exactly.
        if (!string.IsNullOrWhiteSpace(comparisonTypes) &&
            Enum.TryParse(typeof(AuthnContextComparisonTypes), comparisonTypes, out var parsedComparison))
        {
            container.ComparisonTypes = (AuthnContextComparisonTypes)parsedComparison;
        }

        var createUser = GetSetting(settings, "CreateUser");
        if (!string.IsNullOrWhiteSpace(createUser) && bool.TryParse(createUser, out var parsedCreateUser))
        {
            container.CreateUser = parsedCreateUser;
        }

        // A missing or unparsable value gives false for each of these three flags.
        container.AllowCreate = ParseBool(settings, "AllowCreate", false);
        container.ForceAuthn = ParseBool(settings, "ForceAuthn", false);
        container.IsPassive = ParseBool(settings, "IsPassive", false);
        // Only positive integers change the TTL. "0", "-5" or "abc" keep the previous value. The
        // new TTL already governs the container cached from this build.
        var cacheMinutes = GetSetting(settings, "MetadataCacheMinutes");
        if (!string.IsNullOrWhiteSpace(cacheMinutes) && int.TryParse(cacheMinutes, out var minutes) && minutes > 0)
        {
            _cacheTtl = TimeSpan.FromMinutes(minutes);
        }

        container.RedirectUrl = GetSetting(settings, "RedirectUrl");

        return container;
    }

    /// <summary>
    /// Settings from the service win when it returns a non-null record. A null result or an
    /// exception falls back to the Saml2 section with no PFX bytes or password.
    /// </summary>
    private (IDictionary<string, string> Settings, byte[]? Pfx, string? Password) LoadSourceSettings()
    {
        try
        {
            var dbConfig = _authConfigurationService.GetActiveSaml2();
            if (dbConfig != null)
            {
                _logger.LogInformation("Saml2-конфигурация получена из БД (Timestamp: {Timestamp:o}).", dbConfig.Timestamp);
                // The settings are copied into a case-insensitive dictionary so lookups in
                // GetSetting ignore key casing.
                return (new Dictionary<string, string>(dbConfig.Saml2, StringComparer.OrdinalIgnoreCase), dbConfig.Pfx, dbConfig.PfxPassword);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при чтении Saml2-конфигурации из БД, используем appsettings");
        }

        _logger.LogInformation("Используем Saml2-конфигурацию из appsettings.json.");
        return (LoadSettingsFromAppSettings(), null, null);
    }

    /// <summary>
    /// Only direct children of Saml2 are taken; a nested section appears with a null value. A
    /// missing section gives an empty dictionary.
    /// </summary>
    private Dictionary<string, string?> LoadSettingsFromAppSettings()
    {
        var section = _configuration.GetSection("Saml2");
        if (!section.Exists())
        {
            return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        }

        return section.GetChildren().ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank value in settings falls through to the Saml2:key configuration entry. For example,
    /// settings Issuer "" with Saml2:Issuer "sp" gives "sp". If both are blank the result is null.
    /// </summary>
    private string? GetSetting(IDictionary<string, string?> settings, string key)
    {
        if (settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var fromConfiguration = _configuration[$"Saml2:{key}"];
        return string.IsNullOrWhiteSpace(fromConfiguration) ? null : fromConfiguration;
    }

    private TEnum ParseEnum<TEnum>(IDictionary<string, string?> settings, string key, TEnum defaultValue)
        where TEnum : struct
    {
        var raw = GetSetting(settings, key);
        if (!string.IsNullOrWhiteSpace(raw) && Enum.TryParse<TEnum>(raw, true, out var parsed))
        {
            return parsed;
        }

        return defaultValue;
    }

    private bool ParseBool(IDictionary<string, string?> settings, string key, bool defaultValue)
    {
        var raw = GetSetting(settings, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        return bool.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    /// <summary>
    /// Without a password the PFX loads with default key flags; with one it uses the machine key
    /// set and persisted keys. On failure it logs and returns null, so the file path is tried next.
    /// </summary>
    private X509Certificate2? TryLoadCertificateFromDatabase(byte[]? pfxBytes, string? password)
    {
        if (pfxBytes is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            var flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet;
            if (string.IsNullOrWhiteSpace(password))
            {
                return new X509Certificate2(pfxBytes);
            }

            return new X509Certificate2(pfxBytes, password, flags);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось загрузить Saml2 сертификат из БД");
            return null;
        }
    }

    /// <summary>
    /// The path is tried as given, then relative to the application base directory. A missing path
    /// or file returns null, and so does a failed load.
    /// </summary>
    private X509Certificate2? TryLoadCertificateFromFile(IDictionary<string, string?> settings)
    {
        var certificateFile = GetSetting(settings, "SigningCertificateFile");
        if (string.IsNullOrWhiteSpace(certificateFile))
        {
            _logger.LogWarning("В конфигурации отсутствует путь до файла сертификата Saml2.");
            return null;
        }

        var resolvedPath = certificateFile;
        if (!File.Exists(resolvedPath))
        {
            resolvedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certificateFile);
        }

        if (!File.Exists(resolvedPath))
        {
            _logger.LogWarning("File not found {FileName}", resolvedPath);
            return null;
        }

        var password = GetSetting(settings, "SigningCertificatePassword");
        try
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                return CertificateUtil.Load(resolvedPath);
            }

            var flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet;
            return CertificateUtil.Load(resolvedPath, password, flags);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось загрузить сертификат Saml2 из файла {Path}", resolvedPath);
            return null;
        }
    }

    /// <summary>
    /// With no logout endpoints in metadata, SingleLogoutDestination is left as it was.
    /// </summary>
    private static void SetSingleLogout(EntityDescriptor entityDescriptor, Saml2Configuration saml2Configuration, string? singleLogoutServiceBinding)
    {
        var services = entityDescriptor.IdPSsoDescriptor!.SingleLogoutServices;
        var endpoints = services as SingleLogoutService[] ?? services.ToArray();
        if (endpoints.Length == 0)
        {
            return;
        }

        var picked = PickByBinding(endpoints, s => s.Binding, singleLogoutServiceBinding);
        saml2Configuration.SingleLogoutDestination = (picked ?? endpoints.First()).Location;
    }

    /// <summary>
    /// With no SSO endpoints in metadata, SingleSignOnDestination is left as it was.
    /// </summary>
    private static void SetSingleLogin(EntityDescriptor entityDescriptor, Saml2Configuration saml2Configuration, string? singleSignOnServiceBinding)
    {
        var services = entityDescriptor.IdPSsoDescriptor!.SingleSignOnServices;
        var endpoints = services as SingleSignOnService[] ?? services.ToArray();
        if (endpoints.Length == 0)
        {
            return;
        }

        var picked = PickByBinding(endpoints, s => s.Binding, singleSignOnServiceBinding);
        saml2Configuration.SingleSignOnDestination = (picked ?? endpoints.First()).Location;
    }

    /// <summary>
    /// The order of preference is the configured binding URI, then HTTP-Redirect, then HTTP-POST,
    /// then the first service. For example, with no preference and both Redirect and POST present,
    /// Redirect is chosen. A non-blank preference that is not an absolute URI makes new Uri throw,
    /// which fails the build.
    /// </summary>
    private static T? PickByBinding<T>(T[] services, Func<T, Uri> bindingSelector, string? preferredBinding)
        where T : class
    {
        if (!string.IsNullOrWhiteSpace(preferredBinding))
        {
            var preferredUri = new Uri(preferredBinding);
            var preferred = services.FirstOrDefault(s => bindingSelector(s) == preferredUri);
            if (preferred != null)
            {
                return preferred;
            }
        }

        var redirect = services.FirstOrDefault(s => bindingSelector(s) == ProtocolBindings.HttpRedirect);
        if (redirect != null)
        {
            return redirect;
        }

        var post = services.FirstOrDefault(s => bindingSelector(s) == ProtocolBindings.HttpPost);
        return post ?? services.FirstOrDefault();
    }
}
