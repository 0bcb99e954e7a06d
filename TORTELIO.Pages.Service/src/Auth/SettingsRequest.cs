/*
 * Input for IKs24Client.GetSettingsAsync, holding an auth token and a raw cookie header.
 */
namespace TORTELIO.Pages.Service.Auth;

public sealed class SettingsRequest
{
    public string AuthToken { get; init; }

    public string CookieHeader { get; init; }
}
