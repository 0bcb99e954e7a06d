/*
 * Wraps a single IIdentity as a ClaimsPrincipal that also implements IIdentity, forwarding the
 * identity members to the wrapped object; CurrenIdentity returns that object so callers can cast
 * it to its concrete type.
 */
using System.Security.Claims;
using System.Security.Principal;

namespace TORTELIO.Sso.Api.Host.Common
{
    public class LocalClaimsPrincipal: ClaimsPrincipal, IIdentity
    {
        private readonly IIdentity identity;
        
        public LocalClaimsPrincipal(IIdentity identity) : base(identity)
        {
            this.identity = identity;
        }

        public string AuthenticationType => identity.AuthenticationType;
        
        public bool IsAuthenticated => identity.IsAuthenticated;

        public string? Name => identity.Name;

        public IIdentity? CurrenIdentity => identity;
    }
}
