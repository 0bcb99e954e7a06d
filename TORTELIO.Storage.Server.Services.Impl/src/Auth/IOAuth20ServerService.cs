/*
 * Declares authorisation codes, token creation for a User or a user id, Try-style refresh and
 * validation with out results, the token lifetime, and DeCrypt of bytes to a string.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// OAuth 2.0 authorisation server: codes, signed tokens and their refresh.
    /// </summary>
    public interface IOAuth20ServerService
    {
        string GetAuthorizationCode(string clientId);

        bool TryRefreshToken(string refreshToken, out TokenPair tokens, out object error);

        bool ValidateToken(string token, out Payload payload, out string message);

        AccessToken CreateToken(User user, Application application);

        AccessToken CreateToken(long userId, Application application);

        int AccessTokenExpiration();

        string DeCrypt(byte[] bytes);
    }
}
