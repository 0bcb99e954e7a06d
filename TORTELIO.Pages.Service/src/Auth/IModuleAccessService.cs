/*
 * Declares module access checks by auth token, culture lookup either by auth token or by a raw
 * cookie header, and extraction of module data from a JSON body.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Auth;

public interface IModuleAccessService
{
    Task<bool> HasAccessAsync(ModuleKind module, string authToken, CancellationToken cancellationToken = default);

    Task<string> GetCultureByAuthTokenAsync(string authToken, CancellationToken cancellationToken = default);

    Task<string> GetCultureByCookieHeaderAsync(string cookieHeader, CancellationToken cancellationToken = default);

    JObject ParseModules(JObject body);
}
