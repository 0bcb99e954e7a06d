/*
 * Runs the Pages app for HTTP tests on a real loopback port, next to two helper web apps: a portal
 * that signs users in and a document server. The helper apps start first on ports the OS picks,
 * because their addresses go into the in-memory settings of the Pages app. The Pages app port is
 * picked before start, because its own address is also a setting. xUnit builds one PagesHost per
 * collection through PagesHostCollection. Tests get clients from Anonymous or SignInAsync, and the
 * Http extensions read JSON responses relative to the /app/ base address.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host;

namespace TORTELIO.Pages.Tests;

/// <summary>
/// The Pages host (real Startup, local "pages" database) on a loopback port, with the portal and
/// document server stand-ins beside it.
/// </summary>
public sealed class PagesHost : IAsyncLifetime
{
    WebApplication _portal;
    WebApplication _docs;
    public WebApplicationFactory<Startup> Factory { get; private set; }
    public string PortalUrl { get; private set; }
    Uri _address;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and Urls read after StartAsync holds the address
        // actually bound.
        _portal = PagesPortal.PortalApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _portal.StartAsync();
        PortalUrl = _portal.Urls.First();
        // This secret must equal Pages:DocumentServer:Secret below, or the two servers will not
        // accept each other's tokens.
        _docs = PagesDocumentServer.DocumentServerApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--DocumentServer:Secret", "test-secret" });
        await _docs.StartAsync();

        // The port is chosen before start because SourceBaseUrl, a setting of the app itself, has
        // to include it.
        var port = FreePort();
        _address = new Uri($"http://127.0.0.1:{port}/app/");
        var settings = new Dictionary<string, string>
        {
            ["Urls"] = $"http://127.0.0.1:{port}",
            ["Pages:ExternalUserInfoUrl"] = PortalUrl + "/api/v1/user/info",
            ["Pages:Modules:BaseUrl"] = PortalUrl,
            ["Pages:Auth:LoginUrl"] = PortalUrl + "/login",
            ["Pages:DocumentServer:Url"] = _docs.Urls.First(),
            ["Pages:DocumentServer:Secret"] = "test-secret",
            ["Pages:DocumentServer:SourceBaseUrl"] = $"http://127.0.0.1:{port}/app",
            ["Pages:Files:Root"] = Path.Combine(Path.GetTempPath(), "pages-tests-files"),
        };
        // The in-memory settings are added after the app's own configuration sources, so their
        // keys win.
        Factory = new WebApplicationFactory<Startup>().WithWebHostBuilder(web =>
            web.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings)));
        // UseKestrel makes the factory listen on the real "Urls" port instead of an in-memory test
        // server, so the plain HttpClient instances made by Anonymous can reach it.
        Factory.UseKestrel();
        Factory.StartServer();
    }

    public async Task DisposeAsync()
    {
        // Factory is null if InitializeAsync failed before creating it; the helper apps are
        // disposed after the Pages app.
        Factory?.Dispose();
        await _docs.DisposeAsync();
        await _portal.DisposeAsync();
    }

    /// <summary>A client without a session.</summary>
    public HttpClient Anonymous()
    {
        // Redirects are not followed, so tests can assert on them, and there is no cookie
        // container, so cookies are sent only through a header set by hand.
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = _address };
    }

    /// <summary>Signs a new portal user in and returns a client that sends its AuthToken cookie.</summary>
    public async Task<HttpClient> SignInAsync(string name, object modules = null)
    {
        using var portal = new HttpClient();
        // The GUID makes each email unique, so each call signs in a new user even when names
        // repeat.
        var email = $"{name}-{Guid.NewGuid():N}@example.com";
        var reply = await portal.PostAsJsonAsync(PortalUrl + "/api/v1/auth", new { email, firstName = name, lastName = "Tester", customer = name + " team", modules });
        // The portal's reply is JSON with a "token" field; its value becomes the AuthToken cookie.
        var token = JObject.Parse(await reply.Content.ReadAsStringAsync())["token"]!.ToString();
        var client = Anonymous();
        client.DefaultRequestHeaders.Add("Cookie", "AuthToken=" + token);
        return client;
    }

    static int FreePort()
    {
        // Binding port 0 and reading the assigned port, then releasing it, yields a port that was
        // free at that moment.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The collection name is "PagesHost", the name test classes use to share this fixture.
/// </summary>
[CollectionDefinition(nameof(PagesHost))]
public sealed class PagesHostCollection : ICollectionFixture<PagesHost>
{
}

/// <summary>Small JSON helpers for the HTTP tests.</summary>
public static class Http
{
    public static async Task<JToken> JsonAsync(this HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives null instead of a JSON parse error.
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    public static async Task<JToken> GetJsonAsync(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // On failure the message carries the URL, the status and the body, to help locate the
        // failing call.
        Assert.True(response.IsSuccessStatusCode, $"GET {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.JsonAsync();
    }

    public static Task<HttpResponseMessage> SendJsonAsync(this HttpClient client, HttpMethod method, string url, object body)
        => client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });

    /// <summary>The user's own workspace, made at first sign-in.</summary>
    public static async Task<string> WorkspaceAsync(this HttpClient client)
        => (await client.GetJsonAsync("v1/users/me"))["activeWorkspaceId"]!.ToString();

    public static async Task<long> UserIdAsync(this HttpClient client)
        => (long)(await client.GetJsonAsync("v1/users/me"))["id"];

    public static async Task<string> CreatePageAsync(this HttpClient client, object body)
    {
        var response = await client.PostAsJsonAsync("v1/pages", body);
        // Page creation must answer 201 Created; the new page's id is read from the "data" field.
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.JsonAsync())["data"]!.ToString();
    }
}
