using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Services.Impl.Auth.Etd;

namespace TORTELIO.Storage.Services.Auth.Tests;

/// <summary>
/// The GASU portal sign-in (esiaType gasu). The portal itself can't be had here, so only the steps
/// the service takes before it calls the portal are run; the realm's signing keys are served in
/// the test.
/// </summary>
public sealed class GasuSignInTests
{
    /// <summary>The portal client the service signs in as.</summary>
    const string ClientId = "YOUR_CLIENT_ID";

    /// <summary>
    /// Builds the service with the proxied logger and settings and passes null for its other
    /// constructor arguments.
    /// </summary>
    static GasuAuthService Service(string realmBaseUrl = null)
    {
        // The created proxy derives from PortalSettings, so it can be cast back to set the realm
        // address it returns.
        var settings = DispatchProxy.Create<IMessageSettingsService, PortalSettings>();
        ((PortalSettings)(object)settings).RealmBaseUrl = realmBaseUrl;
        return new GasuAuthService(DispatchProxy.Create<ILocalLogger, Silent>(), null, null, null, null, null, null, null, null, settings);
    }

    [Fact]
    public void Code_is_taken_only_with_the_state_sent_to_the_same_device()
    {
        var gasu = Service();
        var device = Guid.NewGuid().ToString();
        // The state is read from the query string of the request URL issued for this device.
        var state = HttpUtility.ParseQueryString(new Uri(gasu.GetRequestUrl(null, device)).Query)["state"];

        // A state that was never issued is rejected, and so is the issued state when it comes with
        // a different device.
        Assert.Equal("Invalid state", gasu.GetAuthResult("code", device, null, Guid.NewGuid().ToString(), "127.0.0.1").Error);
        Assert.Equal("Invalid state", gasu.GetAuthResult("code", Guid.NewGuid().ToString(), null, state, "127.0.0.1").Error);

        // The state passes; the code then goes to the portal, which is not here.
        Assert.NotEqual("Invalid state", gasu.GetAuthResult("code", device, null, state, "127.0.0.1").Error);
    }

    [Fact]
    public async Task Realm_token_is_read_only_while_valid_and_for_this_client()
    {
        // The private half signs the test tokens; only the modulus is published below.
        using var rsa = RSA.Create(2048);
        var realm = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system pick a free port, and the address actually bound is
        // read after start.
        realm.WebHost.UseUrls("http://127.0.0.1:0");
        var app = realm.Build();
        // Publishes the public key in JWK form at the realm's certs path, where the service is
        // expected to fetch signing keys.
        app.MapGet("/auth/realms/etd-realm/protocol/openid-connect/certs",
            () => Results.Json(new { keys = new[] { new { kty = "RSA", e = "AQAB", n = Base64UrlEncoder.Encode(rsa.ExportParameters(false).Modulus) } } }));
        await app.StartAsync();
        try
        {
            var baseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            // The tokens' issuer is the realm path under the local address.
            var issuer = baseUrl + "/auth/realms/etd-realm";
            // Each token is valid for the hour before expires. With expires an hour from now it is
            // current; with expires an hour ago it has already lapsed.
            string Token(string audience, DateTime expires) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = audience,
                IssuedAt = expires.AddHours(-1),
                NotBefore = expires.AddHours(-1),
                Expires = expires,
                Subject = new ClaimsIdentity(new[] { new Claim("urn:esia:sbj_id", "1000234"), new Claim("email", "anna@example.com"),
                    new Claim("name", "Anna Petrova"), new Claim("given_name", "Anna"), new Claim("family_name", "Petrova") }),
                SigningCredentials = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256)
            });
            // Passing the local address makes the settings proxy return it for MySchoolBaseUrl, so
            // the service looks up keys from this app.
            var gasu = Service(baseUrl);

            var user = gasu.GetUserInfoFromToken(Token(ClientId, DateTime.UtcNow.AddHours(1)));
            // Claims map to fields: sbj_id gives the identifier, and email, given_name and
            // family_name give the e-mail and names.
            Assert.Equal(("1000234", "anna@example.com", "Anna", "Petrova"), (user.EsiaIdentifier, user.Email, user.FirstName, user.Surname));

            // An expired token is refused with Unauthorized, and so is one issued for a different
            // audience.
            Assert.Equal(ApiStatusCode.Unauthorized, Assert.Throws<ApiException>(() => gasu.GetUserInfoFromToken(Token(ClientId, DateTime.UtcNow.AddHours(-1)))).Code);
            Assert.Equal(ApiStatusCode.Unauthorized, Assert.Throws<ApiException>(() => gasu.GetUserInfoFromToken(Token("another-client", DateTime.UtcNow.AddHours(1)))).Code);
        }
        finally
        {
            // Stopping the app in finally frees the port even when an assertion fails.
            await app.StopAsync();
        }
    }

    /// <summary>The message settings of an installation that sets only the realm's address.</summary>
    public class PortalSettings : DispatchProxy
    {
        /// <summary>
        /// Set on the proxy after it is created; null means no realm address is configured.
        /// </summary>
        public string RealmBaseUrl;

        /// <summary>
        /// Only GetDefault is answered. For MySchoolBaseUrl it returns RealmBaseUrl, or the
        /// caller's default when that is null; for any other key it returns the caller's default.
        /// Every other method returns null. With Service() and no URL, GetDefault(MySchoolBaseUrl,
        /// d) returns d.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.Name == nameof(IMessageSettingsService.GetDefault)
                ? ((string)args[0] == MessageKeys.MySchoolBaseUrl ? RealmBaseUrl ?? (string)args[1] : (string)args[1])
                : null;
    }

    public class Silent : DispatchProxy
    {
        /// <summary>
        /// Every logger call returns null, so whatever the service logs is dropped.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => null;
    }
}
