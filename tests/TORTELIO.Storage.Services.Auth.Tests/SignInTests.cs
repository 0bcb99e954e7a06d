/*
 * Exercises sign-in, token refresh, expiry, sign-out and password hashing against a host shared by
 * the "auth" collection. Each test makes its own customer and user, and most use fresh device ids,
 * so tests do not depend on each other's data. The token service's MultiLogin starts a session.
 * The auth service, repositories or direct SQL then check what that session produced.
 */
using System.Security.Authentication;
using Dapper;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Exceptions;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Services.Auth.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other, so these tests share
/// the host and database one test at a time.
/// </summary>
[Collection("auth")]
public sealed class SignInTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these services are resolved from the host once
    /// per test.
    /// </summary>
    readonly AuthHost _host;
    readonly IAuthTokenService _tokens;
    readonly IAuthService _auth;

    public SignInTests(AuthHost host)
    {
        _host = host;
        _tokens = host.Get<IAuthTokenService>();
        _auth = host.Get<IAuthService>();
    }

    /// <summary>
    /// Sends the plain password with PasswordHash left unset, from the loopback address.
    /// </summary>
    LoginRequest Credentials(User user, string password, string device) =>
        new LoginRequest { Login = user.Login, Password = password, DeviceId = device, Ip = "127.0.0.1" };

    /// <summary>
    /// The access token resolves to the user and to the device row stored as Active. Refreshing
    /// issues a different token and retires the old one. The original refresh token cannot be
    /// replayed against the new token, because a refresh token only pairs with the token it was
    /// issued with. Logout then makes the refreshed token unknown.
    /// </summary>
    [Fact]
    public void Sign_in_gives_tokens_for_the_device_that_refresh_and_sign_out()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);
        var device = Guid.NewGuid().ToString();

        var signedIn = _tokens.MultiLogin(Credentials(user, password, device));

        Assert.Equal(user.Id, signedIn.UserId);
        Assert.Equal(user.Id, _auth.Login(signedIn.AuthToken).UserId);
        var stored = _host.Get<IDeviceRepository>().Get(device, user.Id);
        Assert.Equal(DeviceStatus.Active, stored.Status);
        Assert.Equal(stored.Id, _auth.Login(signedIn.AuthToken).DeviceId);

        var refreshed = _auth.RefreshToken(signedIn.AuthToken, signedIn.RefreshToken);
        Assert.NotEqual(signedIn.AuthToken, refreshed.Token);
        Assert.Throws<TokenNotFoundException>(() => _auth.Login(signedIn.AuthToken));
        Assert.Throws<TokenNotFoundException>(() => _auth.RefreshToken(refreshed.Token, signedIn.RefreshToken));
        Assert.Contains(_auth.GetActiveTokens(user.Id), x => x.Token == refreshed.Token);

        _auth.Logout(refreshed.Token);
        Assert.Throws<TokenNotFoundException>(() => _auth.Login(refreshed.Token));
    }

    /// <summary>
    /// GetClientPassword's output can be sent as PasswordHash instead of Password. The stored hash
    /// is GetHash salted with the contact's ExternalId, so appending "x" to that id changes the
    /// hash.
    /// </summary>
    [Fact]
    public void Client_hash_signs_in_and_the_hash_differs_per_account()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);
        var passwords = _host.Get<IPasswordService>();

        var signedIn = _tokens.MultiLogin(new LoginRequest { Login = user.Login, PasswordHash = passwords.GetClientPassword(password), DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1" });

        Assert.Equal(user.Id, signedIn.UserId);
        Assert.Equal(user.PasswordHash, passwords.GetHash(password, user.Contact.ExternalId));
        Assert.NotEqual(passwords.GetHash(password, user.Contact.ExternalId), passwords.GetHash(password, user.Contact.ExternalId + "x"));
    }

    /// <summary>
    /// The server-side stored hash is not accepted as a client hash, so a leaked stored hash alone
    /// does not sign in.
    /// </summary>
    [Fact]
    public void Stored_hash_sent_as_the_client_hash_is_refused()
    {
        var customer = _host.NewCustomer();
        var (user, _) = _host.NewUser(customer.Id);

        Assert.Throws<AuthenticationException>(() => _tokens.MultiLogin(new LoginRequest { Login = user.Login, PasswordHash = user.PasswordHash, DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1" }));
    }

    /// <summary>
    /// The request carries the action type to journal on failure. The user is new, so exactly one
    /// matching UserActions row must exist after one failed attempt.
    /// </summary>
    [Fact]
    public void Wrong_password_and_blocked_user_are_refused_and_the_failure_is_journaled()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);

        var wrong = Credentials(user, password + "x", Guid.NewGuid().ToString());
        wrong.UserActionType = (int)UserActionType.AuthenticationFailure;
        Assert.Throws<AuthenticationException>(() => _tokens.MultiLogin(wrong));
        using (var db = _host.Db())
            Assert.Equal(1, db.ExecuteScalar<int>(@"SELECT count(*) FROM public.""UserActions"" WHERE ""UserId""=:id AND ""Type""=:type",
                new { id = user.Id, type = (int)UserActionType.AuthenticationFailure }));

        // A blocked user is refused with Forbidden even though the password is correct, instead of
        // getting an AuthenticationException.
        _host.Get<IUserService>().ChangeStatus(user.Id, UserStatus.Blocked);
        var blocked = Assert.Throws<ApiException>(() => _tokens.MultiLogin(Credentials(user, password, Guid.NewGuid().ToString())));
        Assert.Equal(ApiStatusCode.Forbidden, blocked.Code);
    }

    /// <summary>
    /// Two sessions on different devices. Expiring all of the user's active tokens makes Login
    /// throw TokenExpiredException, not TokenNotFoundException, and the expired token can still be
    /// refreshed.
    /// </summary>
    [Fact]
    public void Expired_token_must_be_refreshed_and_closed_sessions_are_refused()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);
        var first = _tokens.MultiLogin(Credentials(user, password, Guid.NewGuid().ToString()));
        var second = _tokens.MultiLogin(Credentials(user, password, Guid.NewGuid().ToString()));

        _host.Get<IAccessTokenRepository>().MarkActiveTokensAsExpired(user.Id);
        Assert.Throws<TokenExpiredException>(() => _auth.Login(first.AuthToken));
        var renewed = _auth.RefreshToken(first.AuthToken, first.RefreshToken);
        Assert.Equal(user.Id, _auth.Login(renewed.Token).UserId);

        var stranger = _host.NewUser(customer.Id).User;
        // Another user of the same customer cannot disable this token; only its owner can.
        Assert.Throws<ApiException>(() => _auth.DisableToken(renewed.Id, stranger));
        _auth.DisableToken(renewed.Id, user);
        Assert.Throws<TokenNotFoundException>(() => _auth.Login(renewed.Token));
        // The second session's refresh is refused when the refresh token does not match.
        Assert.Throws<TokenNotFoundException>(() => _auth.RefreshToken(second.AuthToken, "not-the-refresh-token"));
    }

    /// <summary>
    /// GetValidToken returns null rather than throwing, both for a token past ExpiredAt and for one
    /// already replaced by a refresh.
    /// </summary>
    [Fact]
    public void Token_past_its_expiry_or_refreshed_is_no_longer_valid_and_can_still_be_refreshed()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);
        var signedIn = _tokens.MultiLogin(Credentials(user, password, Guid.NewGuid().ToString()));
        Assert.Equal(user.Id, _tokens.GetValidToken(signedIn.AuthToken).UserId);

        var tokens = _host.Get<IAccessTokenRepository>();
        var stored = tokens.Get(signedIn.AuthToken);
        // Three hours in the past puts the token clearly beyond its expiry, yet the refresh below
        // still succeeds.
        stored.ExpiredAt = DateTime.UtcNow.AddHours(-3);
        tokens.Update(stored);
        Assert.Null(_tokens.GetValidToken(signedIn.AuthToken));

        var renewed = _auth.RefreshToken(signedIn.AuthToken, signedIn.RefreshToken);
        Assert.Equal(user.Id, _tokens.GetValidToken(renewed.Token).UserId);
        var again = _auth.RefreshToken(renewed.Token, renewed.RefreshToken);
        Assert.Null(_tokens.GetValidToken(renewed.Token));
        Assert.Equal(user.Id, _tokens.GetValidToken(again.Token).UserId);
    }

    [Fact]
    public void Password_changed_by_the_user_manager_is_kept_as_the_account_hash_and_signs_in()
    {
        var customer = _host.NewCustomer();
        var (user, _) = _host.NewUser(customer.Id);

        // Update reports true, and the new password replaces the account hash, salted by the
        // contact's ExternalId as at sign-in.
        Assert.True(_host.Get<IUserManager>().Update(new UserUpdateOptions { Id = user.Id, Login = user.Login, Name = user.Name, Status = user.Status, Password = "Changed#1", Tabs = new List<UserTab>() }));

        Assert.Equal(_host.Get<IPasswordService>().GetHash("Changed#1", user.Contact.ExternalId), _host.Get<IUserRepository>().Get(user.Id).PasswordHash);
        // Login with a null first argument takes the login-and-password route, which accepts the
        // changed password.
        Assert.Equal(user.Id, _auth.Login(null, user.Login, "Changed#1").UserId);
    }
}
