/*
 * Declares access-token operations: login by credentials, with or without a device, or by an
 * existing token. It also covers refresh with a token pair, logout, and expiring every active
 * token of a user. It creates, disables and lists tokens too.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface IAuthService
    {
        AccessToken Login(Application application, string login, string password);
        AccessToken Login(Application application, string login, string password, Device device);
        AccessToken Login(string token);
        AccessToken RefreshToken(string token, string refreshToken);
        void Logout(string token);
        void MarkActiveTokensAsExpired(long userId);
        /// <summary>
        /// ip and serviceName default to empty strings, not null.
        /// </summary>
        AccessToken CreateToken(Application application, User user, Device device, string ip = "",
            string serviceName = "");
        void DisableToken(long tokenId, User user);
        IEnumerable<AccessToken> GetActiveTokens(long userId);
    }
}
