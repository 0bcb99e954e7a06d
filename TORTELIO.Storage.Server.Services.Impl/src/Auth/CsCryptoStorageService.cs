using System;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// Stored secrets and session cookies, encrypted with the server's pass phrase
    /// (CommonStringExtensions.Encrypt, key from keyPhraze). A cookie holds "tenant|user id|forwarded".
    /// </summary>
    public class CsCryptoStorageService : ICsCryptoStorageService
    {
        public string Encrypt(string value)
        {
            return value.Encrypt();
        }

        public string Decrypt(string value)
        {
            return value.Decrypt();
        }

        public string EncryptCookie(int tenant, Guid userid, string forwarded)
        {
            return $"{tenant}|{userid}|{forwarded}".Encrypt();
        }

        /// <summary>
        /// Null when the cookie is not one that EncryptCookie made.
        /// </summary>
        public DecryptCookieResponse DecryptCookie(string cookie)
        {
            var parts = cookie?.Decrypt()?.Split('|', 3);
            if (parts == null || parts.Length != 3 || !int.TryParse(parts[0], out var tenant) || !Guid.TryParse(parts[1], out var userId))
                return null;

            return new DecryptCookieResponse { Tenant = tenant, UserId = userId, Forwarded = parts[2] };
        }
    }
}
