/*
 * Authenticates a request by checking its AuthToken, with an optional DeviceUid, through the
 * external client, ensuring a local user exists for the returned external user, and building a
 * principal from that user. Successful principals are cached in memory under a SHA-256 hash of the
 * token and device id, so repeated calls within the configured window skip the external call and
 * provisioning. The dependencies arrive bundled in one holder object, whose only role is to carry
 * them to the constructor. Errors other than cancellation are logged and turned into a failed
 * result.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Options;
using TORTELIO.Pages.Service.Users;

namespace TORTELIO.Pages.Service.Impl.Auth;

/// <summary>
/// Проверяет AuthToken через SOLNOLIX и ensure-пользователя локально.
/// </summary>
public sealed class RequestAuthenticator : IRequestAuthenticator
{
    private readonly IKs24Client _ks24Client;
    private readonly IUserProvisioningService _provisioning;
    private readonly IUserPrincipalService _principalService;
    private readonly IMemoryCache _cache;
    private readonly AuthOptions _options;
    private readonly ILogger<RequestAuthenticator> _logger;

    public RequestAuthenticator(
        RequestAuthenticatorDependencies dependencies,
        IOptions<PagesAppOptions> options,
        ILogger<RequestAuthenticator> logger)
    {
        ArgumentNullException.ThrowIfNull(dependencies);
        ArgumentNullException.ThrowIfNull(options);

        _ks24Client = dependencies.Ks24Client;
        _provisioning = dependencies.Provisioning;
        _principalService = dependencies.PrincipalService;
        _cache = dependencies.Cache;
        // A missing Auth section falls back to default AuthOptions, so later reads of CacheSeconds
        // do not need a null check.
        _options = options.Value.Auth ?? new AuthOptions();
        _logger = logger;
    }

    public async Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Whitespace-only tokens count as missing and fail before any cache lookup or network
        // call.
        if (string.IsNullOrWhiteSpace(request.AuthToken))
            return AuthResult.Fail("MISSING_AUTHTOKEN", "SSO session expired");

        var cacheKey = CacheKey(request);
        // CacheSeconds of zero or less turns caching off both for reads and writes, so every call
        // goes to SOLNOLIX.
        if (_options.CacheSeconds > 0 && _cache.TryGetValue(cacheKey, out UserPrincipal? cached))
            return AuthResult.Success(cached, "SESSION_VALID_CACHED");

        try
        {
            var ks24User = await _ks24Client.GetUserByAuthTokenAsync(request.AuthToken, request.DeviceUid, cancellationToken).ConfigureAwait(false);
            // A null user or a user without an Id fails here, before anything is cached, so an
            // invalid token is never remembered.
            if (ks24User?.Id is null)
                return AuthResult.Fail("EXTERNAL_USER_INVALID", "Invalid AuthToken");

            var localUser = await _provisioning.EnsureUserAsync(ks24User, cancellationToken).ConfigureAwait(false);
            var principal = await _principalService.CreateAsync(localUser, cancellationToken).ConfigureAwait(false);

            if (_options.CacheSeconds > 0)
                _cache.Set(cacheKey, principal, TimeSpan.FromSeconds(_options.CacheSeconds));

            return AuthResult.Success(principal, "SESSION_VALID");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Ошибка аутентификации запроса");
            return AuthResult.Fail("EXCEPTION", "Unauthorized");
        }
    }

    private static string CacheKey(AuthRequest request)
    {
        // The newline separator keeps the two parts apart, so token "ab" with device "c" does not
        // share a key with "a" and "bc". A null DeviceUid gives the same key as an empty one.
        var raw = request.AuthToken + "\n" + (request.DeviceUid ?? string.Empty);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Uppercase hex of the 32-byte digest adds 64 characters after the prefix, so the raw
        // token is not stored in the key.
        return "pages-auth:" + Convert.ToHexString(hash);
    }
}

/// <summary>
/// Aggregated request authenticator dependencies.
/// </summary>
public sealed class RequestAuthenticatorDependencies
{
    public RequestAuthenticatorDependencies(
        IKs24Client ks24Client,
        IUserProvisioningService provisioning,
        IUserPrincipalService principalService,
        IMemoryCache cache)
    {
        Ks24Client = ks24Client;
        Provisioning = provisioning;
        PrincipalService = principalService;
        Cache = cache;
    }

    public IKs24Client Ks24Client { get; }

    public IUserProvisioningService Provisioning { get; }

    public IUserPrincipalService PrincipalService { get; }

    public IMemoryCache Cache { get; }
}
