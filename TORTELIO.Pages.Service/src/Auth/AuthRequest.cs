/*
 * Input to IRequestAuthenticator.AuthenticateAsync: a caller's auth token and device identifier.
 */
namespace TORTELIO.Pages.Service.Auth;

public sealed class AuthRequest
{
    public string AuthToken { get; init; }

    public string DeviceUid { get; init; }
}
