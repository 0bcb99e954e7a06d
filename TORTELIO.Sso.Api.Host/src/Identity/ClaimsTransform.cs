using System.Security.Claims;

namespace TORTELIO.Sso.Api.Host.Identity;

/// <summary>
/// Shapes the principal of a SAML sign-in before its session is opened.
/// </summary>
public static class ClaimsTransform
{
    /// <summary>
    /// The same claims under the same authentication type, named by the NameID.
    /// </summary>
    public static ClaimsPrincipal Transform(ClaimsPrincipal incomingPrincipal)
    {
        if (incomingPrincipal?.Identity is not { IsAuthenticated: true })
        {
            return incomingPrincipal;
        }

        return new ClaimsPrincipal(new ClaimsIdentity(incomingPrincipal.Claims, incomingPrincipal.Identity.AuthenticationType, ClaimTypes.NameIdentifier, ClaimTypes.Role));
    }
}
