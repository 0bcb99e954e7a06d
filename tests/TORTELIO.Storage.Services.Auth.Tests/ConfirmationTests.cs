/*
 * Exercises the flows that end in a confirmation code: changing an e-mail and undoing the change,
 * updating a profile under the old password, resetting a forgotten password, and managing
 * invitations. The services come from the shared AuthHost. Code reads the codes the services issue
 * straight from the ConfirmRequests table. Each test makes its own customer and users with unique
 * names, so no test depends on rows left by another.
 */
using System.Security.Authentication;
using Dapper;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl.Confirms;

namespace TORTELIO.Storage.Services.Auth.Tests;

[Collection("auth")]
public sealed class ConfirmationTests
{
    readonly AuthHost _host;
    readonly IChatUserManager _users;

    public ConfirmationTests(AuthHost host)
    {
        _host = host;
        _users = host.Get<IChatUserManager>();
    }

    /// <summary>The code of the user's latest confirmation of that kind (the one its link carries).</summary>
    string Code(long userId, string key)
    {
        using var db = _host.Db();
        // Orders by Created descending and takes one row, so when several requests of that kind
        // exist the newest code wins. Dapper returns null when no row matches.
        return db.ExecuteScalar<string>(@"SELECT ""HashKey"" FROM public.""ConfirmRequests"" WHERE ""UserId""=:userId AND ""NameKey""=:key ORDER BY ""Created"" DESC LIMIT 1", new { userId, key });
    }

    [Fact]
    public void New_email_is_taken_on_by_its_link_once_and_the_old_one_can_undo_it()
    {
        var customer = _host.NewCustomer();
        var (user, _) = _host.NewUser(customer.Id);
        var oldEmail = user.Contact.Email;
        var newEmail = AuthHost.Unique("new") + "@example.com";

        // Changing the e-mail only creates a confirmation; the next assertion shows the stored
        // address stays the old one until the code is used.
        _users.ChangeEmail(new ChangeEmailEntity { UserId = user.Id, OldEmail = oldEmail, NewEmail = newEmail, UrlServerName = "127.0.0.1:5000" });
        Assert.Equal(oldEmail, _users.Get(user.Id).Contact.Email);

        var code = Code(user.Id, "Email");
        // Using the "Email" code stores the new address and marks it confirmed.
        Assert.Contains("подтверждён", _users.ConfirmEmail(code, "127.0.0.1:5000"));
        var confirmed = _users.Get(user.Id).Contact;
        Assert.Equal((newEmail, true), (confirmed.Email, confirmed.IsConfirmed));
        // The same code used a second time gets a different reply and changes nothing, so each
        // code works once.
        Assert.Contains("недействительна", _users.ConfirmEmail(code, "127.0.0.1:5000"));

        // Changing the e-mail also stores a code under UndoChangeEmail, and using that code puts
        // the old address back.
        Assert.Contains("восстановлен", _users.UndoChangeEmail(Code(user.Id, "UndoChangeEmail")));
        Assert.Equal(oldEmail, _users.Get(user.Id).Contact.Email);
    }

    [Fact]
    public void Profile_changes_names_and_password_only_with_the_old_password()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);
        // The expected values show how the profile is stored: "+7 900 123-45-67" keeps only its
        // digits, 79001234567, and the name becomes surname then first name, "Petrova Maria".
        var profile = new UpdateProfileRequest { FirstName = "Maria", Surname = "Petrova", PhoneNumber = "+7 900 123-45-67", OldPassword = "wrong", NewPassword = "Changed#1" };

        // With IsCheckPassword set and a wrong old password the update returns false, and the
        // first name is left unchanged.
        Assert.False(_users.UpdateProfile(new UpdateProfileData { User = user, NewProfile = profile, IsCheckPassword = true }));
        Assert.Equal("Anna", _users.Get(user.Id).Contact.FirstName);

        profile.OldPassword = password;
        Assert.True(_users.UpdateProfile(new UpdateProfileData { User = user, NewProfile = profile, IsCheckPassword = true }));
        var changed = _users.Get(user.Id);
        Assert.Equal(("Maria", "Petrova Maria", "79001234567"), (changed.Contact.FirstName, changed.Name, changed.Contact.PhoneNumber));
        // Signing in with the new password returns a token for the same user, which shows the
        // password was changed too.
        Assert.Equal(user.Id, _host.Get<IAuthTokenService>().MultiLogin(new LoginRequest { Login = user.Login, Password = "Changed#1", DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1" }).UserId);
    }

    [Fact]
    public void Email_of_another_user_is_refused_with_conflict()
    {
        var customer = _host.NewCustomer();
        var (user, _) = _host.NewUser(customer.Id);
        var (other, _) = _host.NewUser(customer.Id);

        // An address already held by another user is refused with Conflict. The next call shows
        // that a malformed address is refused as well, with its code left unchecked.
        var refused = Assert.Throws<ApiException>(() => _users.ChangeEmail(new ChangeEmailEntity { UserId = user.Id, NewEmail = other.Contact.Email, UrlServerName = "127.0.0.1" }));
        Assert.Equal(ApiStatusCode.Conflict, refused.Code);
        Assert.Throws<ApiException>(() => _users.ChangeEmail(new ChangeEmailEntity { UserId = user.Id, NewEmail = "not an address", UrlServerName = "127.0.0.1" }));
    }

    [Fact]
    public void Forgotten_password_is_replaced_once_through_its_link()
    {
        var customer = _host.NewCustomer();
        var (user, password) = _host.NewUser(customer.Id);
        var tokens = _host.Get<IAuthTokenService>();

        _users.ResetPassword(user, "http://127.0.0.1:5000");
        // The key is spelled ResetPasword, as the confirmation rows store it.
        var code = Code(user.Id, "ResetPasword");
        Assert.Contains("отправлен", _users.ConfirmPassword(code));

        // user still holds the hash read before the reset, so a different stored hash proves the
        // password was replaced.
        Assert.NotEqual(user.PasswordHash, _host.Get<IUserRepository>().Get(user.Id).PasswordHash);
        // After the reset the old password no longer signs in.
        Assert.Throws<AuthenticationException>(() => tokens.MultiLogin(new LoginRequest { Login = user.Login, Password = password, DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1" }));
        Assert.Contains("недействительна", _users.ConfirmPassword(code));
    }

    [Fact]
    public void Invitations_are_managed_by_the_customer_admin_and_end_with_their_date()
    {
        var confirms = _host.Get<IConfirmService>();
        var customer = _host.NewCustomer();
        var admin = _host.Admin(customer.Id);
        var plain = _host.NewUser(customer.Id).User;

        var link = confirms.CreateInvitation(admin, new InvitationData { Name = "Team", Date = DateTime.UtcNow.AddDays(1) });
        // The invitation code is the text after "code=" in the returned link.
        var code = link.Split("code=")[1];
        Assert.Equal(customer.Id, confirms.ValidateInvitation(code).CustomerId);
        Assert.Equal("Team", Assert.Single(confirms.GetInvitations(admin, customer.Id)).Name);
        // A user without the Admin role can't create invitations.
        Assert.Throws<ApiException>(() => confirms.CreateInvitation(plain, "Mine", null));
        // An administrator can't list the invitations of a customer outside his own.
        Assert.Throws<ApiException>(() => confirms.GetInvitations(admin, _host.NewCustomer().Id));

        // Moving the date into the past ends the invitation, and validation then returns null.
        confirms.UpdateInvitation(new InvitationData { Code = code, Name = "Team", Date = DateTime.UtcNow.AddDays(-1) }, admin);
        Assert.Null(confirms.ValidateInvitation(code));
        // An administrator of another customer is refused the delete; the owning administrator
        // then succeeds.
        Assert.Throws<ApiException>(() => confirms.DeleteInvitation(code, _host.Admin(_host.NewCustomer().Id)));
        confirms.DeleteInvitation(code, admin);
        Assert.Empty(confirms.GetInvitations(admin, customer.Id));
    }
}
