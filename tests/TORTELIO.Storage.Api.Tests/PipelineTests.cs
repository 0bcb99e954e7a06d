/*
 * Sends HTTP requests through the storage API host's full pipeline, using the host shared by the
 * "api" collection. The tests cover swagger, authentication by Basic header, raw token and auth
 * cookie, the module header, and the error middleware's JSON answer. Each test creates its own
 * user with NewUser, so no two tests share credentials.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Api.Tests;

[Collection("api")]
public sealed class PipelineTests
{
    readonly ApiHost _host;

    public PipelineTests(ApiHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Host_serves_swagger_with_the_controllers_and_the_version_to_anyone()
    {
        var client = _host.Client();

        var swagger = JObject.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"));
        var paths = ((JObject)swagger["paths"]).Properties().Select(x => x.Name).ToList();
        Assert.Contains("/api/v1/Version", paths);
        // The swagger path for Login is compared ignoring case.
        Assert.Contains("/api/v2/auth/Login", paths, StringComparer.OrdinalIgnoreCase);
        Assert.Contains("/api/v1/ServicesHealth", paths);

        var version = JObject.Parse(await client.GetStringAsync("/api/v1/Version"));
        // This request carries no credentials, so the version endpoint is open to anyone.
        Assert.Equal("Storage.Server.Controllers", (string)version["name"]);
    }

    [Fact]
    public async Task Protected_route_is_refused_without_credentials_or_with_wrong_ones()
    {
        var client = _host.Client();
        var (user, password) = _host.NewUser();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/ServicesHealth")).StatusCode);

        var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/v1/ServicesHealth");
        // The login is right but the password is wrong by one extra character, so only the
        // password check can refuse it.
        wrong.Headers.Authorization = ApiHost.Basic(user.Login, password + "x");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);

        var unknownToken = new HttpRequestMessage(HttpMethod.Get, "/api/v1/ServicesHealth");
        // The value is added without validation so a bare Guid is sent as is, with no scheme, just
        // like a real token; no token with this value was issued.
        unknownToken.Headers.TryAddWithoutValidation("Authorization", Guid.NewGuid().ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(unknownToken)).StatusCode);
    }

    /// <summary>
    /// Runs both for a customer created with default settings and for one with no settings.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Authentication_handler_lets_in_by_basic_header_by_token_and_by_the_auth_cookie(bool customerSettings)
    {
        var client = _host.Client();
        var (user, password) = _host.NewUser(customerSettings);

        var basic = new HttpRequestMessage(HttpMethod.Get, "/api/v1/ServicesHealth");
        basic.Headers.Authorization = ApiHost.Basic(user.Login, password);
        var answer = await client.SendAsync(basic);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.NotNull(JObject.Parse(await answer.Content.ReadAsStringAsync())["Healths"]);

        // MultiLogin issues a token directly through the service, so the token and cookie paths
        // are tested without calling the login endpoint.
        var signedIn = _host.Get<IAuthTokenService>().MultiLogin(new LoginRequest
        {
            Login = user.Login, Password = password, DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1"
        });

        var byToken = new HttpRequestMessage(HttpMethod.Get, "/api/v1/ServicesHealth");
        byToken.Headers.TryAddWithoutValidation("Authorization", signedIn.AuthToken);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(byToken)).StatusCode);

        var byCookie = new HttpRequestMessage(HttpMethod.Get, "/api/v1/ServicesHealth");
        // The cookie holds the encrypted form of the login answer under the UI's auth cookie name.
        byCookie.Headers.Add("Cookie", TokenResponseExtension.UiNameAuthCookie + "=" + signedIn.Encrypt());
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(byCookie)).StatusCode);
    }

    /// <summary>
    /// A new user reaches InfoPanel but not Mail, and an unknown module name is refused the same
    /// way a module without access is.
    /// </summary>
    [Theory]
    [InlineData("InfoPanel", HttpStatusCode.OK)]
    [InlineData("Mail", HttpStatusCode.Unauthorized)]
    [InlineData("NoSuchModule", HttpStatusCode.Unauthorized)]
    public async Task Module_header_lets_in_only_a_user_with_access_to_that_module(string module, HttpStatusCode expected)
    {
        var client = _host.Client();
        var (user, password) = _host.NewUser();

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/ServicesHealth");
        request.Headers.Authorization = ApiHost.Basic(user.Login, password);
        request.Headers.Add(TokenResponseExtension.NameModuleHeader, module);
        Assert.Equal(expected, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Error_middleware_answers_an_api_exception_with_its_status_and_code_as_json()
    {
        var client = _host.Client();
        var (user, password) = _host.NewUser();

        // An ordinary user asking for the common settings causes a NoRights error, which the
        // middleware turns into 403 with Code, ErrorCode and Description in a JSON body.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Settings/common");
        request.Headers.Authorization = ApiHost.Basic(user.Login, password);
        var answer = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
        Assert.Equal("application/json", answer.Content.Headers.ContentType?.MediaType);
        var body = JObject.Parse(await answer.Content.ReadAsStringAsync());
        Assert.Equal(403, (int)body["Code"]);
        Assert.Equal(51006, (int)body["ErrorCode"]);
        Assert.Equal("NoRights", (string)body["Description"]);
    }
}
