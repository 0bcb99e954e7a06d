using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Npgsql;
using SamlIdentityProvider;
using TORTELIO.Sso.Api.Host;

namespace TORTELIO.Sso.Tests;

/// <summary>
/// The SSO host (real Program and Startup, local storage database and RabbitMQ) on a loopback
/// port, with the IdP stand-in beside it; both trust a test SP certificate made here.
/// </summary>
public sealed class SsoHost : IAsyncLifetime
{
    const string Storage = "Host=127.0.0.1;Database=storage;Username=backend;Password=backend";
    WebApplication _idp;
    public WebApplicationFactory<Startup> Factory { get; private set; }
    public string SsoUrl { get; private set; }
    public string IdpUrl { get; private set; }

    public async Task InitializeAsync()
    {
        var port = FreePort();
        SsoUrl = $"http://127.0.0.1:{port}";
        var pfx = Path.Combine(Directory.CreateTempSubdirectory("sso-tests").FullName, "sp.pfx");
        using (var rsa = RSA.Create(2048))
        {
            using var certificate = new CertificateRequest("CN=sso-tests", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            await File.WriteAllBytesAsync(pfx, certificate.Export(X509ContentType.Pfx, "test"));
        }

        _idp = SamlIdentityProviderApp.Create(new[]
        {
            "--urls", "http://127.0.0.1:0",
            "--Sp:AssertionConsumerServiceUrl", SsoUrl + "/saml2/Auth/acs",
            "--Sp:LoggedOutUrl", SsoUrl + "/saml2/Auth/LoggedOut",
            "--Sp:SingleLogoutUrl", SsoUrl + "/saml2/Auth/SingleLogout",
            "--Sp:CertificateFile", pfx,
            "--Sp:CertificatePassword", "test"
        });
        await _idp.StartAsync();
        IdpUrl = _idp.Urls.First();

        // A stored configuration wins over the settings: the host imports these at start.
        await DeactivateStoredConfigurationsAsync();

        Environment.SetEnvironmentVariable("Sso__Host", SsoUrl);
        var settings = new Dictionary<string, string>
        {
            ["Saml2:IdPMetadata"] = IdpUrl + "/metadata",
            ["Saml2:SigningCertificateFile"] = pfx,
            ["Saml2:SigningCertificatePassword"] = "test",
            ["Saml2:CreateUser"] = "true"
        };
        Factory = new WebApplicationFactory<Startup>().WithWebHostBuilder(web =>
            web.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings)));
        Factory.UseKestrel(port);
        Factory.StartServer();
    }

    public async Task DisposeAsync()
    {
        Factory?.Dispose();
        await _idp.DisposeAsync();
        // The next host that starts imports its own settings again.
        await DeactivateStoredConfigurationsAsync();
    }

    static async Task DeactivateStoredConfigurationsAsync()
    {
        await using var connection = new NpgsqlConnection(Storage);
        await connection.OpenAsync();
        await new NpgsqlCommand(@"UPDATE public.""AuthConfigurations"" SET ""IsActive"" = false", connection).ExecuteNonQueryAsync();
    }

    /// <summary>A browser: keeps its cookies, follows no redirects.</summary>
    public Browser NewBrowser() => new(this);

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Walks the SAML pages as a browser does: follows the script redirects and submits the
/// auto-posting forms.
/// </summary>
public sealed class Browser
{
    readonly SsoHost _host;
    public CookieContainer Cookies { get; } = new();
    public HttpClient Client { get; }

    public Browser(SsoHost host)
    {
        _host = host;
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = Cookies });
    }

    /// <summary>The address a page's window.location.replace goes to.</summary>
    public static string ScriptTarget(string html) => Regex.Unescape(Regex.Match(html, @"location\.replace\(""([^""]*)""\)").Groups[1].Value);

    /// <summary>The action and the fields of a page's form.</summary>
    public static (string Action, Dictionary<string, string> Fields) Form(string html)
    {
        var action = WebUtility.HtmlDecode(Regex.Match(html, @"<form[^>]*action=""([^""]*)""").Groups[1].Value);
        var fields = Regex.Matches(html, @"<input[^>]*name=""([^""]*)""[^>]*value=""([^""]*)""")
            .ToDictionary(x => x.Groups[1].Value, x => WebUtility.HtmlDecode(x.Groups[2].Value));
        return (action, fields);
    }

    public async Task<HttpResponseMessage> PostFormAsync((string Action, Dictionary<string, string> Fields) form)
    {
        return await Client.PostAsync(form.Action, new FormUrlEncodedContent(form.Fields));
    }

    /// <summary>Login at the SSO host: the IdP address it sends the browser to.</summary>
    public async Task<string> LoginAsync()
    {
        var page = await Client.GetStringAsync(_host.SsoUrl + "/saml2/Auth/Login");
        return ScriptTarget(page);
    }

    /// <summary>The IdP's signed response for the user, as the form that posts it to the SSO host.</summary>
    public async Task<(string Action, Dictionary<string, string> Fields)> IdpResponseAsync(string user)
    {
        var idp = await LoginAsync();
        return Form(await Client.GetStringAsync(idp + "&user=" + Uri.EscapeDataString(user)));
    }

    /// <summary>The whole sign-in: the address the SSO host's answer sends the browser to.</summary>
    public async Task<string> SignInAsync(string user)
    {
        var reply = await PostFormAsync(await IdpResponseAsync(user));
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        return ScriptTarget(await reply.Content.ReadAsStringAsync());
    }
}
