using System;
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Server.Api.Host.Extensions
{
    /// <summary>
    /// Cookies of the sign-in: the encrypted token (read back by BasicAuthenticationHandler) and the
    /// device id.
    /// </summary>
    public static class CookieResponseExtensions
    {
        /// <summary>
        /// Sets the encrypted token as the auth cookie and returns the cookie's name; a null token
        /// sets nothing.
        /// </summary>
        public static string AddAuthCookie(this HttpResponse response, AuthTokenEntity token, string domain)
        {
            return token == null ? null : response.AddAuthCookieUi(token, token.Encrypt(), domain);
        }

        public static string AddAuthCookieUi(this HttpResponse response, AuthTokenEntity token, string value, string domain)
        {
            response.Cookies.Append(TokenResponseExtension.UiNameAuthCookie, value, new CookieOptions { Domain = domain, HttpOnly = true });
            return TokenResponseExtension.UiNameAuthCookie;
        }

        public static void AddCookie(this HttpResponse response, string name, string value, DateTime expire, string domain)
        {
            response.Cookies.Append(name, value, new CookieOptions { Domain = domain, Expires = expire, HttpOnly = true });
        }

        /// <summary>
        /// Issues the device cookie for two years unless the request already has one.
        /// </summary>
        public static void AddDeviceCookie(this HttpResponse response, HttpRequest request, string domain, string uid = null)
        {
            if (request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
                return;
            response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, uid ?? Guid.NewGuid().ToString(),
                new CookieOptions { Domain = domain, Expires = DateTimeOffset.UtcNow.AddYears(2), HttpOnly = true });
        }

        /// <summary>
        /// Expires the auth cookies of the UI, the community server and the OAuth session.
        /// </summary>
        public static void LogoutCookie(this HttpResponse response, string domain)
        {
            var options = new CookieOptions { Domain = domain, Expires = DateTimeOffset.UtcNow.AddDays(-1) };
            foreach (var name in new[] { TokenResponseExtension.UiNameAuthCookie, TokenResponseExtension.CsNameAuthCookie,
                         TokenResponseExtension.OAuthAccessToken, TokenResponseExtension.MySession })
            {
                response.Cookies.Append(name, string.Empty, options);
            }
        }
    }
}
