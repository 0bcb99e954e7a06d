// Stand-in for ITfoxtec.Identity.Saml2.MvcCore: opens the cookie session of a SAML 2.0 sign-in and
// closes it on logout.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using ITfoxtec.Identity.Saml2.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class Saml2Session
    {
        public const string Scheme = "saml2";

        /// <summary>
        /// Signs in with the claims of the validated response (plus its NameID and SessionIndex, which
        /// a later logout request names), after claimsTransform; the session ends with the token.
        /// </summary>
        public static async Task<ClaimsPrincipal> CreateSession(this Saml2AuthnResponse response, HttpContext context,
            Func<ClaimsPrincipal, ClaimsPrincipal> claimsTransform = null)
        {
            var source = response.ClaimsIdentity ?? throw new InvalidOperationException("The SAML response holds no identity");
            var identity = new ClaimsIdentity(source.Claims, Scheme, source.NameClaimType, source.RoleClaimType);
            var assertion = response.Saml2SecurityToken?.Assertion;
            if (!identity.HasClaim(x => x.Type == Saml2ClaimTypes.NameId) && assertion?.Subject?.NameId != null)
            {
                identity.AddClaim(new Claim(Saml2ClaimTypes.NameId, assertion.Subject.NameId.Value));
                if (assertion.Subject.NameId.Format != null)
                {
                    identity.AddClaim(new Claim(Saml2ClaimTypes.NameIdFormat, assertion.Subject.NameId.Format.OriginalString));
                }
            }

            var sessionIndex = assertion?.Statements.OfType<Saml2AuthenticationStatement>().FirstOrDefault()?.SessionIndex;
            if (!identity.HasClaim(x => x.Type == Saml2ClaimTypes.SessionIndex) && sessionIndex != null)
            {
                identity.AddClaim(new Claim(Saml2ClaimTypes.SessionIndex, sessionIndex));
            }

            var principal = new ClaimsPrincipal(identity);
            principal = claimsTransform?.Invoke(principal) ?? principal;
            await context.SignInAsync(Scheme, principal, new AuthenticationProperties
            {
                IssuedUtc = response.SecurityTokenValidFrom,
                ExpiresUtc = response.SecurityTokenValidTo
            });
            return principal;
        }

        public static async Task<Saml2LogoutRequest> DeleteSession(this Saml2LogoutRequest request, HttpContext context)
        {
            await context.SignOutAsync(Scheme);
            return request;
        }
    }
}
