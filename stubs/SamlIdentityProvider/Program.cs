// Plain stand-in for the SAML 2.0 identity provider that the SSO host (009) signs users in through.
// Sign-in is not rebuilt: there are no passwords, the user is named in the request. Its signing
// certificate is a throwaway one made at each start.
//   GET      /metadata  entity id, signing certificate, sign-in (HTTP-Redirect) and logout (HTTP-POST) endpoints
//   GET      /sso       reads the AuthnRequest (its signature checked with Sp:CertificateFile); with ?user=<e-mail>
//                       (a form asks for it otherwise) posts a signed response to the assertion consumer: NameID and
//                       attribute "mail" = user, "name" and "title" when given
//   GET      /logout    ?user=&session=: IdP-initiated single logout, posts a signed LogoutRequest to Sp:SingleLogoutUrl
//   GET|POST /slo       answers a LogoutRequest with a signed LogoutResponse to Sp:LoggedOutUrl; shows a LogoutResponse
// Settings (appsettings.json, environment, --key value): Idp:Issuer, Sp:AssertionConsumerServiceUrl, Sp:LoggedOutUrl,
// Sp:SingleLogoutUrl, Sp:CertificateFile, Sp:CertificatePassword. Listens on http://127.0.0.1:5351 unless --urls says
// otherwise.
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.MvcCore;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace SamlIdentityProvider;

public static class SamlIdentityProviderApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5351");
        var settings = builder.Configuration;
        var app = builder.Build();

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=saml-idp-stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        var spCertificate = string.IsNullOrEmpty(settings["Sp:CertificateFile"])
            ? null
            : X509CertificateLoader.LoadCertificate(X509CertificateLoader.LoadPkcs12FromFile(settings["Sp:CertificateFile"], settings["Sp:CertificatePassword"]).RawData);

        Saml2Configuration Config()
        {
            var config = new Saml2Configuration
            {
                Issuer = settings["Idp:Issuer"] ?? "urn:saml-idp-stand-in",
                SigningCertificate = certificate,
                SignAuthnRequest = true,
                CertificateValidationMode = X509CertificateValidationMode.None,
                RevocationMode = X509RevocationMode.NoCheck
            };
            if (spCertificate != null)
                config.SignatureValidationCertificates.Add(spCertificate);
            return config;
        }

        app.MapGet("/metadata", (HttpContext context) =>
        {
            var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
            var entity = new EntityDescriptor(Config(), false)
            {
                IdPSsoDescriptor = new IdPSsoDescriptor
                {
                    WantAuthnRequestsSigned = spCertificate != null,
                    SigningCertificates = new[] { certificate },
                    SingleSignOnServices = new[] { new SingleSignOnService { Binding = ProtocolBindings.HttpRedirect, Location = new Uri(baseUrl + "/sso") } },
                    SingleLogoutServices = new[] { new SingleLogoutService { Binding = ProtocolBindings.HttpPost, Location = new Uri(baseUrl + "/slo") } },
                    NameIDFormats = new[] { NameIdentifierFormats.Email }
                }
            };
            return Results.Content(new Saml2Metadata(entity).CreateMetadata().ToXml(), "application/samlmetadata+xml");
        });

        app.MapGet("/sso", (HttpContext context) =>
        {
            var config = Config();
            var authnRequest = new Saml2AuthnRequest(config);
            var binding = new Saml2RedirectBinding();
            binding.Unbind(context.Request.ToGenericHttpRequest(), authnRequest);

            var query = context.Request.Query;
            var user = query["user"].ToString();
            if (string.IsNullOrWhiteSpace(user))
            {
                var fields = string.Concat(query.Select(x => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(x.Key)}\" value=\"{WebUtility.HtmlEncode(x.Value.ToString())}\"/>"));
                return Results.Content($"<html><body><form method=\"get\" action=\"sso\">{fields}E-mail <input name=\"user\"/> Name <input name=\"name\"/> Title <input name=\"title\"/> <button>Sign in</button></form></body></html>", "text/html");
            }

            var claims = new List<Claim> { new("mail", user) };
            if (!string.IsNullOrWhiteSpace(query["name"]))
                claims.Add(new Claim("name", query["name"]));
            if (!string.IsNullOrWhiteSpace(query["title"]))
                claims.Add(new Claim("title", query["title"]));
            // The SessionIndex set here is a fresh value that nothing stores. /logout takes the
            // user and session from its query instead of from kept sessions.
            var response = new Saml2AuthnResponse(config)
            {
                InResponseTo = authnRequest.Id,
                Status = Saml2StatusCodes.Success,
                Destination = authnRequest.AssertionConsumerServiceUrl ?? new Uri(settings["Sp:AssertionConsumerServiceUrl"]),
                NameId = new Saml2NameIdentifier(user, NameIdentifierFormats.Email),
                SessionIndex = Guid.NewGuid().ToString("N"),
                ClaimsIdentity = new ClaimsIdentity(claims)
            };
            response.CreateSecurityToken(authnRequest.Issuer, subjectConfirmationLifetime: 5, issuedTokenLifetime: 60);
            return Results.Content(new Saml2PostBinding { RelayState = binding.RelayState }.Bind(response).PostContent, "text/html");
        });

        app.MapGet("/logout", (HttpContext context) =>
        {
            var logoutRequest = new Saml2LogoutRequest(Config())
            {
                Destination = new Uri(settings["Sp:SingleLogoutUrl"]),
                NameId = new Saml2NameIdentifier(context.Request.Query["user"], NameIdentifierFormats.Email),
                SessionIndex = context.Request.Query["session"]
            };
            return Results.Content(new Saml2PostBinding().Bind(logoutRequest).PostContent, "text/html");
        });

        app.MapMethods("/slo", new[] { "GET", "POST" }, (HttpContext context) =>
        {
            var config = Config();
            var httpRequest = context.Request.ToGenericHttpRequest();
            var isGet = HttpMethods.IsGet(httpRequest.Method);
            var values = isGet ? httpRequest.Query : httpRequest.Form;
            if (values?["SAMLResponse"] != null)
            {
                var logoutResponse = new Saml2LogoutResponse(config);
                if (isGet)
                    new Saml2RedirectBinding().Unbind(httpRequest, logoutResponse);
                else
                    new Saml2PostBinding().Unbind(httpRequest, logoutResponse);
                return Results.Text($"Logout response: {logoutResponse.Status}");
            }

            var logoutRequest = new Saml2LogoutRequest(config);
            string relayState;
            if (isGet)
            {
                var redirect = new Saml2RedirectBinding();
                redirect.Unbind(httpRequest, logoutRequest);
                relayState = redirect.RelayState;
            }
            else
            {
                var post = new Saml2PostBinding();
                post.Unbind(httpRequest, logoutRequest);
                relayState = post.RelayState;
            }

            // Every LogoutRequest is answered with Success, though no sign-in state is kept to
            // end.
            var response = new Saml2LogoutResponse(config)
            {
                InResponseTo = logoutRequest.Id,
                Status = Saml2StatusCodes.Success,
                Destination = new Uri(settings["Sp:LoggedOutUrl"])
            };
            return Results.Content(new Saml2PostBinding { RelayState = relayState }.Bind(response).PostContent, "text/html");
        });

        return app;
    }
}
