/*
 * Declares a string encrypt and decrypt pair, plus a cookie built from a tenant number, a user
 * Guid and a forwarded string that decodes into a DecryptCookieResponse.
 */
using System;

namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface ICsCryptoStorageService
    {
        string Encrypt(string value);
        string Decrypt(string value);

        string EncryptCookie(int tenant, Guid userid, string forwarded);

        DecryptCookieResponse DecryptCookie(string cookie);
    }
}
