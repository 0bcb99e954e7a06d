/*
 * Drives the SAML sign-in and logout flows end to end against the shared SsoHost fixture, which is
 * built once for the class. Each test walks a fresh Browser through the real SSO host and the IdP
 * beside it. It then checks what the host stored by resolving repositories from the host's own
 * service container. Every sign-in uses a new random e-mail, so tests that share the one host and
 * storage database never meet each other's users.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Sso.Tests;

public sealed class SsoTests : IClassFixture<SsoHost>
{
    readonly SsoHost _host;

    public SsoTests(SsoHost host) => _host = host;

    static string NewEmail() => $"sso-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Resolves from the running SSO host's container, so the repositories read the same database
    /// the sign-in just wrote to.
    /// </summary>
    T Service<T>() => _host.Factory.Services.GetRequiredService<T>();

    /// <summary>The auth token of the address the sign-in ends at: {site}/auth.html?AuthToken=..&amp;type=saml2.</summary>
    static string Token(string target) => Regex.Match(target, @"/auth\.html\?AuthToken=([^&]+)&type=saml2").Groups[1].Value;

    [Fact]
    public async Task Login_sends_the_browser_to_the_IdP_with_a_signed_AuthnRequest()
    {
        var browser = _host.NewBrowser();
        // LoginAsync returns the address taken from the login page's location.replace, which is
        // the IdP URL carrying the redirect-binding query.
        var idp = await browser.LoginAsync();

        Assert.StartsWith(_host.IdpUrl + "/sso?", idp);
        // ParseQuery already URL-decodes the values, so SAMLRequest only needs base64 decoding and
        // raw-deflate inflating, which undoes how the redirect binding packs the request.
        var query = QueryHelpers.ParseQuery(new Uri(idp).Query);
        Assert.True(query.ContainsKey("Signature") && query.ContainsKey("SigAlg"));
        using var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(query["SAMLRequest"])), CompressionMode.Decompress);
        var request = new StreamReader(inflate).ReadToEnd();
        // The host keeps the ID of the request it sent in this cookie so it can match the later
        // response, so the decoded request must carry that same ID.
        var requestId = browser.Cookies.GetCookies(new Uri(_host.SsoUrl))["Saml2.AuthnRequestId"]!.Value;
        Assert.Contains($"ID=\"{requestId}\"", request);
        // The IdP checks the signature with the SP certificate before it asks who signs in.
        Assert.Equal(HttpStatusCode.OK, (await browser.Client.GetAsync(idp)).StatusCode);
    }

    [Fact]
    public async Task The_IdP_refuses_an_AuthnRequest_with_a_changed_or_missing_signature()
    {
        var browser = _host.NewBrowser();
        var idp = await browser.LoginAsync();
        // The captured value is still URL-encoded, exactly as it appears in the address, so
        // Replace below finds it.
        var signature = Regex.Match(idp, "&Signature=([^&]*)").Groups[1].Value;

        // Only the first character is changed, to B when it was A and to A otherwise, so the value
        // surely differs while everything else stays the same.
        var changed = idp.Replace(signature, (signature[0] == 'A' ? "B" : "A") + signature[1..]);
        Assert.NotEqual(HttpStatusCode.OK, (await browser.Client.GetAsync(changed)).StatusCode);
        // Dropping the whole parameter covers the missing-signature case.
        Assert.NotEqual(HttpStatusCode.OK, (await browser.Client.GetAsync(idp.Replace("&Signature=" + signature, ""))).StatusCode);
    }

    [Fact]
    public async Task A_new_user_is_created_with_a_device_and_an_auth_token()
    {
        var email = NewEmail();
        var deviceUid = Guid.NewGuid().ToString();
        var browser = _host.NewBrowser();
        // The test later checks that the device linked to the new token carries this uid.
        browser.Cookies.Add(new Uri(_host.SsoUrl), new Cookie("_DeviceUid", deviceUid));

        // Token pulls the AuthToken value out of the auth.html address the final page redirects
        // to.
        var token = Token(await browser.SignInAsync(email));

        var user = Service<IUserRepository>().GetByEmail(email);
        Assert.NotNull(user);
        var accessToken = Service<IAccessTokenRepository>().Get(token);
        Assert.Equal(user.Id, accessToken.UserId);
        Assert.Equal(deviceUid, Service<IDeviceRepository>().Get(accessToken.DeviceId!.Value).DeviceUid);
    }

    [Fact]
    public async Task A_known_user_is_signed_in_as_that_user()
    {
        var email = NewEmail();
        // Two separate browsers are used, so no cookie from the first sign-in is carried into the
        // second one.
        var first = Token(await _host.NewBrowser().SignInAsync(email));
        var second = Token(await _host.NewBrowser().SignInAsync(email));

        var tokens = Service<IAccessTokenRepository>();
        Assert.NotEqual(first, second);
        Assert.Equal(tokens.Get(first).UserId, tokens.Get(second).UserId);
    }

    [Fact]
    public async Task A_second_sign_in_in_the_same_browser_is_signed_in_as_the_second_user()
    {
        var browser = _host.NewBrowser();
        // This first sign-in leaves its cookies in the browser, so the second one must not reuse
        // them and end up as the first user.
        await browser.SignInAsync(NewEmail());
        var email = NewEmail();

        var token = Token(await browser.SignInAsync(email));

        Assert.Equal(Service<IUserRepository>().GetByEmail(email).Id, Service<IAccessTokenRepository>().Get(token).UserId);
    }

    [Fact]
    public async Task A_response_with_a_bad_signature_or_a_replayed_id_is_refused()
    {
        var email = NewEmail();
        var browser = _host.NewBrowser();
        // The form is fetched but not posted, so its genuine response can still be used for the
        // replay check.
        var form = await browser.IdpResponseAsync(email);

        // Editing a copy keeps form.Fields untouched for the genuine post below.
        var forged = new Dictionary<string, string>(form.Fields);
        var other = NewEmail();
        // The response XML is decoded, the e-mail is swapped and the XML is re-encoded without
        // re-signing, so the signature no longer covers the content.
        forged["SAMLResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Convert.FromBase64String(form.Fields["SAMLResponse"])).Replace(email, other)));
        Assert.NotEqual(HttpStatusCode.OK, (await browser.PostFormAsync((form.Action, forged))).StatusCode);
        // A refused response must also leave no user behind.
        Assert.Null(Service<IUserRepository>().GetByEmail(other));

        Assert.Equal(HttpStatusCode.OK, (await browser.PostFormAsync(form)).StatusCode);
        // The genuine form was accepted once above; posting the same form again from another
        // browser must fail.
        var replay = await _host.NewBrowser().PostFormAsync(form);
        Assert.NotEqual(HttpStatusCode.OK, replay.StatusCode);
        // A successful sign-in sends the browser to auth.html, so its absence shows that no token
        // link was handed out.
        Assert.DoesNotContain("auth.html", await replay.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Logout_ends_the_session_at_the_host_and_at_the_IdP()
    {
        var browser = _host.NewBrowser();
        await browser.SignInAsync(NewEmail());

        // With a session in place, Logout answers 200 with a form that posts a logout request to
        // the IdP's /slo.
        var logout = await browser.Client.GetAsync(_host.SsoUrl + "/saml2/Auth/Logout");
        Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
        var request = Browser.Form(await logout.Content.ReadAsStringAsync());
        Assert.StartsWith(_host.IdpUrl + "/slo", request.Action);
        // The IdP answers with its own form posting back to the host, and the host ends the
        // exchange with a redirect.
        var idpReply = await browser.PostFormAsync(request);
        var loggedOut = await browser.PostFormAsync(Browser.Form(await idpReply.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.Redirect, loggedOut.StatusCode);

        // No session is left: a second logout goes straight home.
        var again = await browser.Client.GetAsync(_host.SsoUrl + "/saml2/Auth/Logout");
        Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
    }

    [Fact]
    public async Task Single_logout_from_the_IdP_is_answered_and_a_forged_one_denied()
    {
        var email = NewEmail();
        var browser = _host.NewBrowser();
        await browser.SignInAsync(email);
        // This IdP address starts a logout for this user, and the IdP shows a form that posts the
        // request to the host.
        var idpLogout = _host.IdpUrl + "/logout?user=" + Uri.EscapeDataString(email) + "&session=s1";

        var forged = Browser.Form(await browser.Client.GetStringAsync(idpLogout));
        // The e-mail inside the SAMLRequest is swapped for another one without re-signing, the
        // same way the forged response is built above.
        forged.Fields["SAMLRequest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Convert.FromBase64String(forged.Fields["SAMLRequest"])).Replace(email, NewEmail())));
        // The host's answer is itself a form carrying its logout response back to the IdP, which
        // shows that response's status as text.
        var denied = await browser.PostFormAsync(Browser.Form(await (await browser.PostFormAsync(forged)).Content.ReadAsStringAsync()));
        Assert.Equal("Logout response: RequestDenied", await denied.Content.ReadAsStringAsync());

        var request = Browser.Form(await browser.Client.GetStringAsync(idpLogout));
        Assert.Equal(_host.SsoUrl + "/saml2/Auth/SingleLogout", request.Action);
        var answer = await browser.PostFormAsync(Browser.Form(await (await browser.PostFormAsync(request)).Content.ReadAsStringAsync()));
        Assert.Equal("Logout response: Success", await answer.Content.ReadAsStringAsync());
        // After the genuine single logout no session remains, so Logout redirects instead of
        // starting a new exchange.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.Client.GetAsync(_host.SsoUrl + "/saml2/Auth/Logout")).StatusCode);
    }
}
