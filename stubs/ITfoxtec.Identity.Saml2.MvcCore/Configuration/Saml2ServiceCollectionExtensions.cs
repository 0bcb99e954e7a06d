// Stand-in for ITfoxtec.Identity.Saml2.MvcCore: the cookie session that a SAML 2.0 sign-in opens.
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace ITfoxtec.Identity.Saml2.MvcCore.Configuration
{
    public static class Saml2ServiceCollectionExtensions
    {
        /// <summary>Cookie authentication as the default scheme; an unauthenticated call is sent to loginPath.</summary>
        public static IServiceCollection AddSaml2(this IServiceCollection services, string loginPath)
        {
            services.AddAuthentication(Saml2Session.Scheme)
                .AddCookie(Saml2Session.Scheme, options => options.LoginPath = new PathString(loginPath));
            return services;
        }
    }
}
