/*
 * Drives the API host over HTTP to check sign-in, token refresh and sign-out, registration by
 * mailed or QR code, password change and reset, the OAuth 2.0 authorize and token routes,
 * confirmation links, invitations and address-list checks. Each test makes its own users through
 * the shared ApiHost fixture and signs them in. Requests go through Send or its wrappers, which
 * turn JSON answers into JTokens. Codes and links that the server only mails out are read straight
 * from repositories resolved through the host, so a test can finish a flow no HTTP answer would
 * let it finish.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// Sign-in, tokens, the OAuth 2.0 server, confirmations and invitations, each through the host's
/// HTTP routes on users made for the test.
/// </summary>
[Collection("api")]
public sealed class AuthJobsTests
{
    /// <summary>
    /// Fixture shared by the "api" collection; used both to create users and to resolve services
    /// and repositories, which is how tests read codes and links that are never returned over HTTP.
    /// </summary>
    readonly ApiHost _host;
    readonly HttpClient _client;

    /// <summary>
    /// xUnit injects the collection fixture and builds a new instance for each test, so every test
    /// gets its own client from host.Client() over the same host.
    /// </summary>
    public AuthJobsTests(ApiHost host)
    {
        _host = host;
        _client = host.Client();
    }

    /// <summary>
    /// Single path for requests. The token goes into Authorization exactly as passed, so callers
    /// supply the whole value, whether a bare auth token, "Bearer ..." or a Basic value;
    /// TryAddWithoutValidation accepts a bare token that has no scheme. An answer whose text starts
    /// with "{" is parsed as JSON. Any other text, such as an HTML page or an empty body, comes
    /// back as a string token, and indexing that token throws.
    /// </summary>
    async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string url, object body = null, string token = null, string ip = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        if (token != null)
            request.Headers.TryAddWithoutValidation("Authorization", token);
        // Sets the caller address the host sees, so a test can pose as a client inside or outside
        // a customer's address list.
        if (ip != null)
        {
            request.Headers.Remove("X-Real-IP");
            request.Headers.Add("X-Real-IP", ip);
        }
        var answer = await _client.SendAsync(request);
        var text = await answer.Content.ReadAsStringAsync();
        // The string branch relies on the implicit string-to-JToken conversion; the confirmation
        // tests read such page text with a string cast.
        return (answer.StatusCode, text.StartsWith("{") ? JToken.Parse(text) : text);
    }

    /// <summary>
    /// Post with no caller address; callers who need one use Send.
    /// </summary>
    Task<(HttpStatusCode Status, JToken Body)> Post(string url, object body, string token = null) => Send(HttpMethod.Post, url, body, token);

    /// <summary>
    /// A fresh device id is made per call unless one is given. Asserting 200 here makes a refused
    /// sign-in fail at this call rather than at a later null index. Callers read State, Tokens and
    /// User from the returned Response.Result.
    /// </summary>
    async Task<JToken> SignIn(string login, string password, string deviceId = null, string ip = null)
    {
        var (status, body) = await Send(HttpMethod.Post, "/api/v2/auth/Login", new { Login = login, Password = password, DeviceId = deviceId ?? Guid.NewGuid().ToString() }, ip: ip);
        Assert.Equal(HttpStatusCode.OK, status);
        return body["Response"]["Result"];
    }

    /// <summary>
    /// Used only for its status as a token check: 200 means the Authorization value was accepted,
    /// 401 that it was refused.
    /// </summary>
    async Task<HttpStatusCode> Probe(string token, string ip = null) => (await Send(HttpMethod.Get, "/api/v2/auth/HowMany", token: token, ip: ip)).Status;

    (User User, string Password) NewAdmin()
    {
        // A plain test user turned into an administrator of its own customer.
        var (user, password) = _host.NewUser();
        // First throws if the customer has no Admin role, which fails the test here.
        var role = _host.Get<IRoleService>().GetByCustomer(new List<int> { user.CustomerId }).First(x => x.Type == RoleType.Admin);
        // Stored before ResetUserCache below, so any roles cached for the user are dropped only
        // once the new role exists.
        _host.Get<IRoleRepository>().AddUserRole(user.Id, role.Id);
        _host.Get<IRoleService>().ResetUserCache(user.Id);
        return (user, password);
    }

    [Fact]
    public async Task Code_sent_by_mail_or_shown_as_qr_registers_the_user_who_is_signed_in_and_the_mailed_link_confirms_the_address()
    {
        var email = ApiHost.Unique("reg") + "@example.com";
        var device = Guid.NewGuid().ToString();
        var (sent, sentBody) = await Post("/api/v2/auth/SendCode", new { Email = email, DeviceId = device });
        Assert.Equal((HttpStatusCode.OK, "SendCode_EmailSend"), (sent, (string)sentBody["Response"]["Result"]));
        // The sign-up code is read from the store, keyed by device id and email, because the
        // server only mails it.
        var code = _host.Get<ICodesRepository>().Get(device, email);

        // Picks a code sure to differ from the real one: 222222 if the stored code is 111111,
        // otherwise 111111. A wrong code is answered with 500.
        var wrong = await Post("/api/v2/auth/CheckCode", new { Email = email, DeviceId = device, Code = code == "111111" ? "222222" : "111111", UserPassword = "Secret#1" });
        Assert.Equal(HttpStatusCode.InternalServerError, wrong.Status);
        // The same request with the real code and names creates the user, signs them in and
        // returns State "NewUser".
        var (status, body) = await Post("/api/v2/auth/CheckCode", new { Email = email, DeviceId = device, Code = code, UserPassword = "Secret#1", FirstName = "Olga", Surname = "Petrova" });
        Assert.Equal(HttpStatusCode.OK, status);
        var result = body["Response"]["Result"];
        Assert.Equal("NewUser", (string)result["State"]);
        // The returned auth token is accepted at once, with no separate sign-in.
        Assert.Equal(HttpStatusCode.OK, await Probe((string)result["Tokens"]["AuthToken"]));

        var userId = (long)result["User"]["Id"];
        // The confirmation link value is stored under the key "Email" for the new user id.
        var link = _host.Get<IConfirmRequestsRepository>().Get("Email", userId).Value;
        // The first visit confirms the address and the page says so; the second visit to the same
        // link gets the spent-link text, so a link works once.
        Assert.Contains("подтверждён", (string)(await Send(HttpMethod.Get, "/api/v2/Confirm/Email?code=" + link)).Body);
        Assert.True(_host.Get<IUserRepository>().Get(userId).Contact.IsConfirmed);
        Assert.Contains("недействительна", (string)(await Send(HttpMethod.Get, "/api/v2/Confirm/Email?code=" + link)).Body);
        // The display name is built as the surname, a space, then the first name.
        Assert.Equal("Petrova Olga", (string)(await SignIn(email, "Secret#1"))["User"]["Name"]);

        var qrLogin = ApiHost.Unique("qr") + "@example.com";
        // Built by hand rather than through Send because the test needs the content-type header of
        // the PNG answer, which Send does not return.
        var qr = new HttpRequestMessage(HttpMethod.Post, "/api/v2/auth/GenerateQr") { Content = new StringContent(JsonConvert.SerializeObject(new { Login = qrLogin, FullName = "Ivan Qr", Email = qrLogin, DeviceId = device }), Encoding.UTF8, "application/json") };
        qr.Headers.TryAddWithoutValidation("Authorization", (string)result["Tokens"]["AuthToken"]);
        Assert.Equal("image/png", (await _client.SendAsync(qr)).Content.Headers.ContentType?.MediaType);
        // The QR flow stores a code under the same device and the new login's email, and CheckCode
        // with that code signs the new user in.
        var qrSignedIn = await Post("/api/v2/auth/CheckCode", new { Email = qrLogin, DeviceId = device, Code = _host.Get<ICodesRepository>().Get(device, qrLogin), UserPassword = "Secret#2" });
        Assert.Equal(HttpStatusCode.OK, await Probe((string)qrSignedIn.Body["Response"]["Result"]["Tokens"]["AuthToken"]));
    }

    [Fact]
    public async Task Qr_code_for_a_phone_only_keeps_the_phone_so_the_user_is_found_by_it()
    {
        var (user, password) = _host.NewUser();
        var token = (string)(await SignIn(user.Login, password))["Tokens"]["AuthToken"];
        // Random.Next excludes its upper bound, so the suffix is nine digits from 100000000 to
        // 999999998 and the number has eleven digits starting with 79.
        var phone = "79" + Random.Shared.Next(100000000, 999999999);
        var (status, _) = await Post("/api/v2/auth/GenerateQr", new { Login = ApiHost.Unique("qr"), FullName = "Petr Qr", PhoneNumber = "+" + phone, DeviceId = Guid.NewGuid().ToString() }, token);
        Assert.Equal(HttpStatusCode.OK, status);
        // The phone was sent with a leading "+" but is found without it.
        Assert.NotNull(_host.Get<IUserRepository>().GetByPhone(phone));
    }

    [Fact]
    public async Task Code_checked_with_an_email_and_a_phone_keeps_the_phone_of_the_new_user()
    {
        var email = ApiHost.Unique("ph") + "@example.com";
        var device = Guid.NewGuid().ToString();
        var phone = "79" + Random.Shared.Next(100000000, 999999999);
        await Post("/api/v2/auth/SendCode", new { Email = email, DeviceId = device });
        // As with the QR route, the phone sent with "+" is expected back as digits only.
        var (status, body) = await Post("/api/v2/auth/CheckCode", new { Email = email, Phone = "+" + phone, DeviceId = device, Code = _host.Get<ICodesRepository>().Get(device, email), UserPassword = "Secret#1" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(phone, _host.Get<IUserRepository>().Get((long)body["Response"]["Result"]["User"]["Id"]).Contact.PhoneNumber);
    }

    [Fact]
    public async Task Sign_in_records_the_device_refresh_replaces_the_token_and_sign_out_ends_it()
    {
        var (user, password) = _host.NewUser();
        var device = Guid.NewGuid().ToString();

        var signedIn = await SignIn(user.Login, password, device);
        Assert.Equal("Login", (string)signedIn["State"]);
        // Sign-in stores a device record keyed by the device id and the user id.
        Assert.NotNull(_host.Get<IDeviceRepository>().Get(device, user.Id));
        var token = (string)signedIn["Tokens"]["AuthToken"];
        var refreshToken = (string)signedIn["Tokens"]["RefreshToken"];

        // A wrong refresh token is refused through State in the result; the status is not checked.
        var refused = await Post("/api/v2/auth/Refresh", new { Token = token, RefreshToken = "nope", DeviceId = device });
        Assert.Equal("Token and RefreshToken not valid", (string)refused.Body["Response"]["Result"]["State"]);
        var refreshed = (await Post("/api/v2/auth/Refresh", new { Token = token, RefreshToken = refreshToken, DeviceId = device })).Body["Response"]["Result"];
        var newToken = (string)refreshed["Tokens"]["AuthToken"];
        // After a refresh the old token is refused and only the new one works.
        Assert.Equal(HttpStatusCode.Unauthorized, await Probe(token));
        Assert.Equal(HttpStatusCode.OK, await Probe(newToken));

        // Logout is a GET on the token being ended; that token is refused afterwards.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, "/api/v2/auth/Logout", token: newToken)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, await Probe(newToken));
    }

    [Fact]
    public async Task Wrong_password_is_refused_a_blocked_user_is_forbidden_and_too_many_attempts_block()
    {
        var (admin, adminPassword) = NewAdmin();
        var adminToken = (string)(await SignIn(admin.Login, adminPassword))["Tokens"]["AuthToken"];
        var (user, _) = _host.NewUser();
        // AddUser is called with the admin's token; the login is chosen by the server and read
        // from the result.
        var added = await Post("/api/v2/auth/AddUser", new { Email = ApiHost.Unique("emp") + "@example.com", UserPassword = "Worker#1" }, adminToken);
        var worker = (string)added.Body["Response"]["Result"]["Login"];

        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/api/v2/auth/Login", new { Login = user.Login, Password = "wrong" })).Status);
        // Blocking goes through the v1 status route with the admin's token.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, $"/api/v1/User/ChangeStatus?userId={(long)added.Body["Response"]["Result"]["Id"]}&status=Blocked", token: adminToken)).Status);
        // The blocked worker is refused with 403 and Auth_UserIsBlocked even with the right
        // password.
        var blocked = await Post("/api/v2/auth/Login", new { Login = worker, Password = "Worker#1" });
        Assert.Equal((HttpStatusCode.Forbidden, "Auth_UserIsBlocked"), (blocked.Status, (string)blocked.Body["Description"]));

        // Turns on the PassEnterCount limit with Count 2 for the admin's customer.
        var settings = await Post("/api/v2/Customer/settings", new { CustomerId = admin.CustomerId, Type = 2, Settings = new { PassEnterCount = new { Enabled = true, Count = 2 } } }, adminToken);
        Assert.Equal(HttpStatusCode.OK, settings.Status);
        // A fresh worker, created after the limit is set, so its counter starts from nothing.
        var other = (await Post("/api/v2/auth/AddUser", new { Email = ApiHost.Unique("emp") + "@example.com", UserPassword = "Worker#1" }, adminToken)).Body["Response"]["Result"];
        // Trace with Count 2: two wrong passwords each get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/api/v2/auth/Login", new { Login = (string)other["Login"], Password = "wrong" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/api/v2/auth/Login", new { Login = (string)other["Login"], Password = "wrong" })).Status);
        // The third attempt, though its password is right, gets 429 with error code 52008, and the
        // user's stored status becomes BLOCKED_TOO_MANY_PASS_ATTEMPTS.
        var tooMany = await Post("/api/v2/auth/Login", new { Login = (string)other["Login"], Password = "Worker#1" });
        Assert.Equal((HttpStatusCode.TooManyRequests, 52008), (tooMany.Status, (int)tooMany.Body["ErrorCode"]));
        Assert.Equal(UserStatus.BLOCKED_TOO_MANY_PASS_ATTEMPTS, _host.Get<IUserRepository>().Get((long)other["Id"]).Status);
    }

    [Fact]
    public async Task Password_is_changed_by_its_owner_and_reset_once_through_the_mailed_code()
    {
        var (user, password) = _host.NewUser();
        var (other, _) = _host.NewUser();
        var token = (string)(await SignIn(user.Login, password))["Tokens"]["AuthToken"];

        // Mismatched NewPassword and ConfirmPassword give 400; the body repeats 400 in StatusCode
        // and Status, and the message sits in Response.Result.
        var refused = await Post("/api/v2/auth/ChangePassword", new { UserId = user.Id, NewPassword = "Changed#1", ConfirmPassword = "Changed#2" }, token);
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Equal((400, 400), ((int)refused.Body["StatusCode"], (int)refused.Body["Status"]));
        Assert.Equal("Password and ConfirmPassword is not equals", (string)refused.Body["Response"]["Result"]);
        // A signed-in user changing another user's password is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/api/v2/auth/ChangePassword", new { UserId = other.Id, NewPassword = "Changed#1", ConfirmPassword = "Changed#1" }, token)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/v2/auth/ChangePassword", new { UserId = user.Id, NewPassword = "Changed#1", ConfirmPassword = "Changed#1" }, token)).Status);
        // SignIn asserts 200, so this call is the check that the new password took effect.
        await SignIn(user.Login, "Changed#1");

        Assert.Equal(HttpStatusCode.OK, (await Post("/api/v2/auth/LoginResetPassword", new { Email = user.Email })).Status);
        // The reset code is mailed only; it is read from the confirm store under ResetPasswordCode
        // for the user.
        var code = _host.Get<IConfirmRequestsRepository>().Get(ConfirmRequestKeyEnum.ResetPasswordCode.ToString(), user.Id).Value;
        // Checking the code, without signing in, returns the password rules: IsActive true and
        // MinLength 8; "Reset#123" has nine characters.
        var rules = (await Send(HttpMethod.Get, "/api/v2/auth/CheckSetPasswordCode?code=" + code)).Body["Response"]["Result"];
        Assert.Equal((true, 8), ((bool)rules["IsActive"], (int)rules["MinLength"]));
        var set = await Post("/api/v2/auth/CheckCodeWithSetPasswordByUser", new { Code = code, UserPassword = "Reset#123" });
        // Result Status 0 on first use, 1 when the same code is tried again, so a reset code works
        // once; sign-in then uses the first reset password.
        Assert.Equal(0, (int)set.Body["Response"]["Result"]["Status"]);
        var again = await Post("/api/v2/auth/CheckCodeWithSetPasswordByUser", new { Code = code, UserPassword = "Reset#456" });
        Assert.Equal(1, (int)again.Body["Response"]["Result"]["Status"]);
        await SignIn(user.Login, "Reset#123");
    }

    [Fact]
    public async Task OAuth_client_gets_a_code_for_the_signed_in_user_and_exchanges_and_refreshes_its_tokens()
    {
        var (user, password) = _host.NewUser(customerSettings: false);
        // The OAuth client is stored directly with its secret and redirect address.
        var client = _host.Get<IClientsRepository>().AddClient(new AuthClient { Name = "Mail client", ClientId = ApiHost.Unique("client"), ClientSecret = "secret", RedirectUrl = "http://127.0.0.1:9/cb", ApplicationKey = "mail" });
        var token = (string)(await SignIn(user.Login, password))["Tokens"]["AuthToken"];

        // An unknown client_id is refused with 400 before any code is issued.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Get, "/api/v1/OAuth20/authorize?client_id=nope&redirect_uri=http://127.0.0.1:9/cb", token: token)).Status);
        var page = (string)(await Send(HttpMethod.Get, $"/api/v1/OAuth20/authorize?client_id={client.ClientId}&redirect_uri=http://127.0.0.1:9/cb&state=s1", token: token)).Body;
        // The page carries the redirect address with "?code=...&state=s1"; the code is the text
        // between the two. If "?code=" is absent, indexing [1] throws and fails the test.
        var code = page.Split("?code=")[1].Split("&state=s1")[0];

        // Posts form-encoded fields to the token route and parses the body as a JObject, so every
        // answer, errors included, must be a JSON object.
        async Task<(HttpStatusCode Status, JObject Body)> Token(params (string, string)[] form)
        {
            var answer = await _client.PostAsync("/api/v2/OAuth20/token", new FormUrlEncodedContent(form.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2))));
            return (answer.StatusCode, JObject.Parse(await answer.Content.ReadAsStringAsync()));
        }
        // A wrong client secret gets 400 with error "invalid_grant".
        var wrongSecret = await Token(("grant_type", "authorization_code"), ("client_id", client.ClientId), ("client_secret", "bad"), ("code", code));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_grant"), (wrongSecret.Status, (string)wrongSecret.Body["error"]));
        var tokens = (await Token(("grant_type", "authorization_code"), ("client_id", client.ClientId), ("client_secret", "secret"), ("code", code))).Body;
        Assert.Equal("bearer", (string)tokens["token_type"]);
        // Exchanging the same code a second time is refused, so a code works once.
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(("grant_type", "authorization_code"), ("client_id", client.ClientId), ("client_secret", "secret"), ("code", code))).Status);

        // The OAuth access token is accepted as a Bearer value on a regular API route.
        var info = await Send(HttpMethod.Get, "/api/v2/UserInfo/Common?userId=" + user.Id, token: "Bearer " + tokens["access_token"]);
        Assert.Equal(user.Login, (string)info.Body["Response"]["Result"]["GeneralInformation"]["Login"]);

        // An access token passed as refresh_token is refused; only the issued refresh token works.
        var accessAsRefresh = await Token(("grant_type", "refresh_token"), ("client_id", client.ClientId), ("client_secret", "secret"), ("refresh_token", (string)tokens["access_token"]));
        Assert.Equal(HttpStatusCode.BadRequest, accessAsRefresh.Status);
        var refreshed = await Token(("grant_type", "refresh_token"), ("client_id", client.ClientId), ("client_secret", "secret"), ("refresh_token", (string)tokens["refresh_token"]));
        Assert.Equal(HttpStatusCode.OK, await Probe("Bearer " + refreshed.Body["access_token"]));

        // The password grant takes user_name and password fields; a wrong password gets 401.
        var byPassword = await Token(("grant_type", "password"), ("client_id", client.ClientId), ("client_secret", "secret"), ("user_name", user.Login), ("password", password));
        Assert.Equal(HttpStatusCode.OK, await Probe("Bearer " + byPassword.Body["access_token"]));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Token(("grant_type", "password"), ("client_id", client.ClientId), ("client_secret", "secret"), ("user_name", user.Login), ("password", "wrong"))).Status);
    }

    [Fact]
    public async Task OAuth_code_goes_only_to_the_registered_address_of_its_own_client_and_refresh_needs_the_client()
    {
        var (user, password) = _host.NewUser(customerSettings: false);
        var clients = _host.Get<IClientsRepository>();
        var client = clients.AddClient(new AuthClient { Name = "Mail client", ClientId = ApiHost.Unique("client"), ClientSecret = "secret", RedirectUrl = "http://127.0.0.1:9/cb", ApplicationKey = "mail" });
        var other = clients.AddClient(new AuthClient { Name = "Other client", ClientId = ApiHost.Unique("client"), ClientSecret = "other", RedirectUrl = "http://127.0.0.1:9/other", ApplicationKey = "mail" });
        var token = (string)(await SignIn(user.Login, password))["Tokens"]["AuthToken"];

        async Task<(HttpStatusCode Status, JObject Body)> Token(params (string, string)[] form)
        {
            var answer = await _client.PostAsync("/api/v2/OAuth20/token", new FormUrlEncodedContent(form.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2))));
            return (answer.StatusCode, JObject.Parse(await answer.Content.ReadAsStringAsync()));
        }

        // A redirect_uri other than the registered one is refused with 400 before any code is
        // issued.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Get, $"/api/v1/OAuth20/authorize?client_id={client.ClientId}&redirect_uri=http://127.0.0.1:9/elsewhere&state=s1", token: token)).Status);
        var page = (string)(await Send(HttpMethod.Get, $"/api/v1/OAuth20/authorize?client_id={client.ClientId}&redirect_uri=http://127.0.0.1:9/cb&state=s1", token: token)).Body;
        var code = page.Split("?code=")[1].Split("&state=s1")[0];

        // Another client's valid credentials cannot redeem this client's code.
        var byOther = await Token(("grant_type", "authorization_code"), ("client_id", other.ClientId), ("client_secret", "other"), ("code", code));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_grant"), (byOther.Status, (string)byOther.Body["error"]));
        var tokens = (await Token(("grant_type", "authorization_code"), ("client_id", client.ClientId), ("client_secret", "secret"), ("code", code))).Body;
        Assert.Equal("bearer", (string)tokens["token_type"]);

        // Refresh without client credentials, then with a wrong secret, are both refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(("grant_type", "refresh_token"), ("refresh_token", (string)tokens["refresh_token"]))).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(("grant_type", "refresh_token"), ("client_id", client.ClientId), ("client_secret", "bad"), ("refresh_token", (string)tokens["refresh_token"]))).Status);
        var refreshed = await Token(("grant_type", "refresh_token"), ("client_id", client.ClientId), ("client_secret", "secret"), ("refresh_token", (string)tokens["refresh_token"]));
        Assert.Equal(HttpStatusCode.OK, await Probe("Bearer " + refreshed.Body["access_token"]));
    }

    [Fact]
    public async Task Invitation_of_an_administrator_leads_a_new_user_into_the_customer_until_it_ends_or_is_deleted()
    {
        // Turns on the Can.Register message setting before registering; the self-registration test
        // does the same.
        _host.Get<IMessageSettingsService>().Add("Can.Register", "true", null);
        var (admin, adminPassword) = NewAdmin();
        var (user, password) = _host.NewUser();
        var adminToken = (string)(await SignIn(admin.Login, adminPassword))["Tokens"]["AuthToken"];
        var userToken = (string)(await SignIn(user.Login, password))["Tokens"]["AuthToken"];

        // A request from the plain user, without a Date, is answered with 406.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Post("/api/v2/Invitation/link", new { Name = "Team" }, userToken)).Status);
        var link = (string)(await Post("/api/v2/Invitation/link", new { Name = "Team", Date = DateTime.UtcNow.AddDays(1) }, adminToken)).Body["Response"]["Result"]["link"];
        // The invitation code is everything after "code=" in the returned link.
        var code = link.Split("code=")[1];
        // Single throws unless the admin's list holds exactly one invitation, the one just made.
        Assert.Equal(code, (string)(await Send(HttpMethod.Get, "/api/v2/Invitation", token: adminToken)).Body["Response"]["Result"]["items"].Single()["Code"]);

        // Validation needs no token and returns the customer id that the registration below uses.
        var invitation = (await Send(HttpMethod.Get, "/api/v2/Invitation/validate?code=" + code)).Body["Response"]["Result"];
        var email = ApiHost.Unique("inv") + "@example.com";
        var request = new { CustomerId = (int)invitation["CustomerId"], Email = email, UserPassword = "Invited#1", FirstName = "Nina", Surname = "Volkova" };
        // Posted directly so the test can read the Set-Cookie headers; GetValues throws if there
        // are none.
        var registered = await _client.PostAsync("/api/v2/auth/Register", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, registered.StatusCode);
        Assert.Contains(registered.Headers.GetValues("Set-Cookie"), x => x.StartsWith("AuthToken="));
        Assert.Equal(admin.CustomerId, _host.Get<IUserRepository>().GetByEmail(email).CustomerId);
        // Repeating the same registration is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("/api/v2/auth/Register", request)).Status);

        // Moving the date into the past ends the invitation; validation then returns a null
        // result.
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/v2/Invitation", new { Code = code, Date = DateTime.UtcNow.AddDays(-1) }, adminToken)).Status);
        Assert.Equal(JTokenType.Null, (await Send(HttpMethod.Get, "/api/v2/Invitation/validate?code=" + code)).Body["Response"]["Result"].Type);
        // The plain user cannot delete the invitation (406), the admin can, and the admin's list
        // is then empty.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Send(HttpMethod.Delete, "/api/v2/Invitation?code=" + code, token: userToken)).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, "/api/v2/Invitation?code=" + code, token: adminToken)).Status);
        Assert.Empty((await Send(HttpMethod.Get, "/api/v2/Invitation", token: adminToken)).Body["Response"]["Result"]["items"]);
    }

    [Fact]
    public async Task Self_registration_keeps_the_login_the_user_chose()
    {
        _host.Get<IMessageSettingsService>().Add("Can.Register", "true", null);
        var login = ApiHost.Unique("free");
        var (status, _) = await Post("/api/v2/auth/Register", new { CustomerId = _host.NewUser().User.CustomerId, Login = login, Email = login + "@example.com", UserPassword = "Free#1234", FirstName = "Lev", Surname = "Orlov" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The null-conditional turns a missing user into a failed comparison rather than an
        // exception.
        Assert.Equal(login + "@example.com", _host.Get<IUserRepository>().Get(login)?.Contact.Email);
    }

    [Fact]
    public async Task Basic_credentials_sign_in_with_a_colon_in_the_password()
    {
        var (admin, adminPassword) = NewAdmin();
        var adminToken = (string)(await SignIn(admin.Login, adminPassword))["Tokens"]["AuthToken"];
        var login = (string)(await Post("/api/v2/auth/AddUser", new { Email = ApiHost.Unique("emp") + "@example.com", UserPassword = "Wor:ker#1" }, adminToken)).Body["Response"]["Result"]["Login"];

        // Basic credentials split at the first colon under RFC 7617, so a password that holds a
        // colon must still be accepted.
        Assert.Equal(HttpStatusCode.OK, await Probe(ApiHost.Basic(login, "Wor:ker#1").ToString()));
    }

    [Fact]
    public async Task Handler_refuses_a_kerberos_ticket_and_a_user_from_outside_the_customer_address_list()
    {
        var (admin, adminPassword) = NewAdmin();
        var adminToken = (string)(await SignIn(admin.Login, adminPassword))["Tokens"]["AuthToken"];
        var login = (string)(await Post("/api/v2/auth/AddUser", new { Email = ApiHost.Unique("emp") + "@example.com", UserPassword = "Worker#1" }, adminToken)).Body["Response"]["Result"]["Login"];

        // A Negotiate header is refused with 401 on a regular route.
        Assert.Equal(HttpStatusCode.Unauthorized, await Probe("Negotiate YIIBhgYGKwYBBQUCoIIBejCCAXagDTALBgkqhkiG9xIBAgI="));
        var kerberos = await _client.GetAsync("/api/v2/auth/kerberos");
        // The kerberos route answers 401 with exactly one WWW-Authenticate challenge, of scheme
        // Negotiate.
        Assert.Equal((HttpStatusCode.Unauthorized, "Negotiate"), (kerberos.StatusCode, kerberos.Headers.WwwAuthenticate.Single().Scheme));

        var list = await Post("/api/v2/Customer/settings", new { CustomerId = admin.CustomerId, Type = 0, Settings = new { UserIp = new { Enabled = true, IpAddresses = new[] { "10.1.2.0/24" } } } }, adminToken);
        Assert.Equal(HttpStatusCode.OK, list.Status);
        // The checks below need the saved address list in effect by the time they run.
        await Task.Delay(2500);
        Assert.Equal(HttpStatusCode.OK, await Probe(ApiHost.Basic(login, "Worker#1").ToString(), "10.1.2.7"));
        // The same credentials from outside the list are refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Post, "/api/v2/auth/Login", new { Login = login, Password = "Worker#1" }, ip: "192.0.2.5")).Status);
    }

    [Fact]
    public async Task Mailed_profile_link_confirms_the_address_without_signing_in()
    {
        var email = ApiHost.Unique("conf") + "@example.com";
        var device = Guid.NewGuid().ToString();
        await Post("/api/v2/auth/SendCode", new { Email = email, DeviceId = device });
        var code = _host.Get<ICodesRepository>().Get(device, email);
        var userId = (long)(await Post("/api/v2/auth/CheckCode", new { Email = email, DeviceId = device, Code = code, UserPassword = "Secret#1", FirstName = "Olga", Surname = "Petrova" })).Body["Response"]["Result"]["User"]["Id"];
        var link = _host.Get<IConfirmRequestsRepository>().Get("Email", userId).Value;
        // Called without any Authorization header, so the v1 profile route confirms the address
        // with no sign-in.
        var answer = await _client.GetAsync("/api/v1/Profile/ConfirmEmail?code=" + link);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.True(_host.Get<IUserRepository>().Get(userId).Contact.IsConfirmed);
    }
}
