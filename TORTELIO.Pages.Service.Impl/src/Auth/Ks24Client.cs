/*
 * Fetches a user profile and a settings document over HTTP GET through a named client from
 * IHttpClientFactory and ExternalHttpExecutor, sending authentication only as a Cookie header.
 * Both public fetches go through GetJsonAsync, which turns a blank URL, a non-success status, a
 * body that is not a JSON object, or one of the caught exception types into null, so callers get
 * null rather than an exception in those cases. ToProfile is static and reads a returned object's
 * loosely named fields, trying several spellings of each.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Impl.Http;
using TORTELIO.Pages.Service.Options;

using Microsoft.Extensions.Http;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Impl.Auth;

public sealed class Ks24Client : IKs24Client
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ExternalHttpExecutor _executor;
    private readonly PagesAppOptions _options;
    private readonly ILogger<Ks24Client> _logger;

    public Ks24Client(
        IHttpClientFactory httpClientFactory,
        ExternalHttpExecutor executor,
        IOptions<PagesAppOptions> options,
        ILogger<Ks24Client> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _httpClientFactory = httpClientFactory;
        _executor = executor;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<Ks24UserProfile?> GetUserByAuthTokenAsync(string? authToken, string? deviceUid, CancellationToken cancellationToken = default)
    {
        var cookie = "AuthToken=" + authToken;
        // The device id is appended under two cookie names, and only when the option is on and the
        // value is not blank.
        if (_options.ForwardDeviceUidToAdmin && !string.IsNullOrWhiteSpace(deviceUid))
        {
            cookie += "; _DeviceUid=" + deviceUid + "; DeviceUid=" + deviceUid;
        }
        var body = await GetJsonAsync(
            "auth.external-user-info",
            _options.ExternalUserInfoUrl,
            cookie,
            cancellationToken).ConfigureAwait(false);
        return body == null ? null : ToProfile(body);
    }

    public Task<JObject?> GetSettingsAsync(SettingsRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A non-blank AuthToken wins and becomes the whole Cookie header; otherwise CookieHeader
        // is forwarded verbatim, and if both are blank no Cookie header is sent.
        var cookie = !string.IsNullOrWhiteSpace(request.AuthToken) ? "AuthToken=" + request.AuthToken : request.CookieHeader;
        return GetJsonAsync(
            "settings.fetch",
            _options.Modules?.BaseUrl + "/api/v1/settings",
            cookie,
            cancellationToken);
    }

    /// <summary>
    /// Each field falls back through alternative keys. DisplayName is trimmed after joining, so a
    /// missing first or last name leaves no stray space and both missing give an empty string. Id
    /// example: {"Id":"", "UserId":" 42 "} skips the blank Id and takes " 42 ", which ParseLong
    /// trims to 42; a non-integer such as "4.2" gives null.
    /// </summary>
    public static Ks24UserProfile ToProfile(JObject body)
    {
        ArgumentNullException.ThrowIfNull(body);
        const string firstNameField = "FirstName", lastNameField = "LastName";
        var firstName = Text(body, firstNameField);
        var lastName = Text(body, lastNameField);
        if (firstName.Length == 0)
        {
            firstName = Text(body, "Name");
        }
        if (lastName.Length == 0)
        {
            lastName = Text(body, "Surname");
        }
        return new Ks24UserProfile
        {
            Id = ParseLong(FirstNonEmpty(body, "Id", "UserId", "id", "userId")),
            Email = FirstNonEmpty(body, "Email", "email", "ExternalId", "externalId", "Login", "login"),
            DisplayName = (firstName + " " + lastName).Trim(),
            AvatarPath = FirstNonEmpty(body, "Avatar"),
            CustomerTitle = (body["Customer"] as JObject) is { } customer ? FirstNonEmpty(customer, "Title") : null,
            Culture = FirstNonEmpty(body, "Culture"),
        };
    }

    private async Task<JObject?> GetJsonAsync(string operation, string? url, string? cookie, CancellationToken cancellationToken)
    {
        // Without a configured URL no request is made and the result is null, the same as a failed
        // call.
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        try
        {
            var client = _httpClientFactory.CreateClient("pages-solnolix");
            using var response = await _executor.SendAsync(
                operation,
                client,
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (!string.IsNullOrWhiteSpace(cookie))
                    {
                        // TryAddWithoutValidation passes the composed cookie string, with its
                        // several pairs, through without header parsing.
                        request.Headers.TryAddWithoutValidation("Cookie", cookie);
                    }
                    return request;
                },
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning("Вызов КС24 '{Operation}' вернул {Status}", operation, (int)response.StatusCode);
                }
                return null;
            }
            // The as cast makes valid JSON that is not an object, such as an array or a bare
            // string, come back as null.
            return PagesJson.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) as JObject;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or Newtonsoft.Json.JsonException or UriFormatException or InvalidOperationException)
        {
            if (_logger.IsEnabled(LogLevel.Error))
            {
                _logger.LogError(exception, "Вызов КС24 '{Operation}' не удался", operation);
            }
            return null;
        }
    }

    private static string Text(JObject obj, string name) => (PagesJson.GetString(obj, name) ?? string.Empty).Trim();

    private static string? FirstNonEmpty(JObject body, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = PagesJson.GetString(body, key);
            // A value whose trimmed text is the word null, in any case, counts as missing and the
            // next key is tried; the returned value itself is not trimmed.
            if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), "null", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }
        return null;
    }

    private static long? ParseLong(string? value)
        => long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;
}
