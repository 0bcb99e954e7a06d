/*
 * Bundles an ITfoxtec Saml2Configuration with authentication request options: NameID format,
 * authentication context class and comparison, a redirect URL and a user-creation flag.
 */
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;

namespace TORTELIO.Sso.Api.Host.Services;

public sealed class Saml2ConfigurationContainer
{
    public Saml2Configuration Configuration { get; set; }

    public AuthnContextComparisonTypes? ComparisonTypes { get; set; }

    /// <summary>
    /// Defaults to the SAML 1.1 email-address NameID format unless a caller sets another.
    /// </summary>
    public string NameIDPolicyFormat { get; set; } = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";

    public string AuthnContextClassRef { get; set; } = "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport";

    public string RedirectUrl { get; set; }

    public bool CreateUser { get; set; } = false;
}
