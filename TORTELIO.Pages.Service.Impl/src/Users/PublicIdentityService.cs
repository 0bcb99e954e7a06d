/*
 * Resolves a public page visitor's local user id from an auth token. IKs24Client looks the token
 * up together with the optional device uid, provisioning turns the returned profile into a local
 * user, and a null result means the visitor is anonymous.
 */
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Users;

namespace TORTELIO.Pages.Service.Impl.Users;

/// <inheritdoc />
public sealed class PublicIdentityService(
    IKs24Client solnolix,
    IUserProvisioningService provisioning,
    ILogger<PublicIdentityService> logger) : IPublicIdentityService
{
    public async Task<long?> ResolveUserIdAsync(string? authToken, string? deviceUid, CancellationToken cancellationToken = default)
    {
        // A blank token skips the remote lookup entirely.
        if (string.IsNullOrWhiteSpace(authToken))
            return null;

        try
        {
            var profile = await solnolix.GetUserByAuthTokenAsync(authToken, deviceUid, cancellationToken).ConfigureAwait(false);
            if (profile?.Id is null)
                return null;

            var user = await provisioning.EnsureUserAsync(profile, cancellationToken).ConfigureAwait(false);
            return user?.Id;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates, but any other failure is logged and the visitor is
            // treated as anonymous.
            logger.LogWarning(ex, "Не удалось определить пользователя публичной страницы");
            return null;
        }
    }
}
