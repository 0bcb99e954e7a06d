/*
 * Declares the calls that fetch a user profile by auth token and device, and settings returned as
 * untyped JSON.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Auth;

public interface IKs24Client
{
    Task<Ks24UserProfile> GetUserByAuthTokenAsync(
        string authToken,
        string deviceUid,
        CancellationToken cancellationToken = default);

    Task<JObject> GetSettingsAsync(SettingsRequest request, CancellationToken cancellationToken = default);
}
