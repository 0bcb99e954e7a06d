// Plain stand-in for Kerberos.NET: Kerberos sign-in is not rebuilt here, so every ticket is
// refused and no identity is ever returned.
using System.Security.Authentication;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Kerberos.NET
{
    public class KerberosAuthenticator
    {
        private readonly KerberosValidator _validator;

        public KerberosAuthenticator(KerberosValidator validator)
        {
            _validator = validator;
        }

        public Task<ClaimsIdentity> Authenticate(string authorizationHeader)
        {
            return Task.FromException<ClaimsIdentity>(
                new AuthenticationException("Kerberos ticket refused: ticket validation is not available on this server"));
        }
    }
}
