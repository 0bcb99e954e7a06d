/*
 * Declares registration and sign-in steps: sending and checking codes, registering or adding
 * users, and setting passwords through a code. It also covers refreshing tokens, updating a
 * contact list under a token, and single or multi login. Most steps return AuthResponse.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface IRegistrationManager
    {
        ChatUserShort RegisterUser(CheckCodeRequest request);

        ChatUserShort AddUser(CheckCodeRequest request, User currentUser);

        AuthTokenEntity AddUser(AddUserRequest request);
        string SendCode(SendCodeEntity request);

        AuthResponse CheckCode(CheckCodeRequest request);

        AuthResponse CheckCodeWithSetUserPassword(CheckCodeWithSetUserPasswordRequest request);

        /// <summary>
        /// Unlike the similar call above, this one reports a ChangePasswordStatus instead of an
        /// AuthResponse.
        /// </summary>
        ChangePasswordStatus CheckCodeWithSetPasswordByUser(CheckCodeWithSetUserPasswordRequest request);

        ResetPasswordData CheckCodeSetPassword(string code);

        AuthResponse GetRefreshToken(RefreshTokenData request);

        List<ChatContactEntity> UpdateContactList(UpdateContactListRequest request, string token);

        AuthResponse Login(ILoginCredentials credentials);

        AuthResponse MultiLogin(ILoginCredentials credentials);

        string Register(ChatContactQr contact);
    }

    /// <summary>
    /// Values are pinned to 0 and 1, so reordering the members keeps their numbers.
    /// </summary>
    public enum ChangePasswordStatus
    {
        Changed = 0,

        ExpiredLink = 1
    }
}
