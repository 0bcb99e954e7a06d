/*
 * Principal built from one identity that also acts as that identity by forwarding its name, type
 * and authentication flag. It exposes the identity as CurrentIdentity so controllers can cast it
 * back to their own identity class.
 */
using System.Security.Claims;
using System.Security.Principal;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	public class LocalClaimsPrincipal : ClaimsPrincipal, IIdentity
	{
		private readonly IIdentity identity;

		public LocalClaimsPrincipal(IIdentity identity) : base(identity)
		{
			this.identity = identity;
		}

		public string AuthenticationType => identity.AuthenticationType;

		public bool IsAuthenticated => identity.IsAuthenticated;

		public string Name => identity.Name;

		public IIdentity CurrentIdentity => identity;
	}
}
