/*
 * Decides whether the Pages or Forms module is enabled for an auth token. It fetches settings
 * through IKs24Client, reduces them to a small object of module flags and caches that object in
 * memory per token. A failed fetch is not cached, so the configured fail mode answers that call
 * and the next call tries again. The culture lookups call the client on every request and share
 * nothing with the cache.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Options;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Impl.Auth;

public sealed class ModuleAccessService : IModuleAccessService
{
    private readonly IKs24Client _ks24Client;
    private readonly IMemoryCache _cache;
    private readonly ModuleSettingsOptions _options;
    private readonly ILogger<ModuleAccessService> _logger;

    public ModuleAccessService(
        IKs24Client ks24Client,
        IMemoryCache cache,
        IOptions<PagesAppOptions> options,
        ILogger<ModuleAccessService> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _ks24Client = ks24Client;
        _cache = cache;
        _options = options.Value.Modules ?? new ModuleSettingsOptions();
        _logger = logger;
    }

    public async Task<bool> HasAccessAsync(ModuleKind module, string? authToken, CancellationToken cancellationToken = default)
    {
        // The token is hashed with SHA-256 and hex-encoded for the cache key, so the raw token is
        // not stored as a key; all blank tokens share the public entry.
        var key = "pages-modules:" + (string.IsNullOrWhiteSpace(authToken)
            ? "public"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(authToken))));
        if (!_cache.TryGetValue(key, out JObject? cached))
        {
            var body = await _ks24Client.GetSettingsAsync(new SettingsRequest
            {
                AuthToken = authToken,
            }, cancellationToken).ConfigureAwait(false);
            if (body == null)
            {
                return FailMode(module);
            }
            // Settings without recognisable module data are cached as an empty object, which
            // denies both modules until the entry expires.
            cached = ParseModules(body) ?? new JObject();
            // The TTL is clamped to at least one second, so a setting of 0 or a negative value
            // still caches for 1 s.
            _cache.Set(key, cached, TimeSpan.FromSeconds(Math.Max(1, _options.CacheTtlSeconds)));
        }
        // Every ModuleKind other than Pages is looked up under forms.
        return IsEnabled(cached, module == ModuleKind.Pages ? "pages" : "forms");
    }

    public async Task<string?> GetCultureByAuthTokenAsync(string? authToken, CancellationToken cancellationToken = default)
        => CultureOf(await _ks24Client.GetSettingsAsync(new SettingsRequest { AuthToken = authToken }, cancellationToken).ConfigureAwait(false));

    public async Task<string?> GetCultureByCookieHeaderAsync(string? cookieHeader, CancellationToken cancellationToken = default)
        => CultureOf(await _ks24Client.GetSettingsAsync(new SettingsRequest { CookieHeader = cookieHeader }, cancellationToken).ConfigureAwait(false));

    public JObject? ParseModules(JObject? body)
    {
        // A modules object in the response is used as is. Only when it is absent are flags derived
        // from ModuleSettings.ModuleUrls, keeping entries whose Name is a string and whose
        // HasAccess is a boolean, lower-casing the name and dropping names other than pages and
        // forms; a later duplicate overwrites an earlier one.
        if (body?["modules"] is JObject direct)
        {
            return direct;
        }
        var derived = new JObject();
        if (body?["ModuleSettings"]?["ModuleUrls"] is JArray urls)
        {
            foreach (var module in urls)
            {
                var name = module?["Name"];
                var access = module?["HasAccess"];
                if (name is not { Type: JTokenType.String } || access is not { Type: JTokenType.Boolean })
                {
                    continue;
                }
                var key = name.Value<string>()!.ToLowerInvariant();
                if (key is "pages" or "forms")
                {
                    derived[key] = access.Value<bool>();
                }
            }
        }
        return derived.Count > 0 ? derived : null;
    }

    private bool FailMode(ModuleKind module)
    {
        // Only the value CLOSED, in any case, denies access; any other value, null included,
        // allows it.
        bool allowed = !string.Equals(_options.FailMode, "CLOSED", StringComparison.OrdinalIgnoreCase);
        if (_logger.IsEnabled(LogLevel.Warning))
        {
            _logger.LogWarning("Настройки модулей недоступны, fail-mode {Mode} -> {Allowed} ({Module})", _options.FailMode, allowed, module);
        }
        return allowed;
    }

    private static bool IsEnabled(JObject? modules, string key)
    {
        var value = modules?[key];
        if (value == null || value.Type == JTokenType.Null)
        {
            return false;
        }
        if (value.Type == JTokenType.Boolean)
        {
            return value.Value<bool>();
        }
        // Non-boolean values are serialized and unquoted before bool.TryParse, so the string
        // "True" enables the module while a number such as 1, or any unparseable text, disables
        // it.
        return bool.TryParse(PagesJson.Write(value).Trim('"'), out var parsed) && parsed;
    }

    private static string? CultureOf(JObject? body) => body?["Culture"]?.Type == JTokenType.String ? body["Culture"]!.Value<string>() : null;
}
