/*
 * Sets and clears the authentication and device cookies on an HTTP response, all scoped to one
 * domain that defaults to the same value in every method. Set cookies are HttpOnly and Secure,
 * while logout cookies are emptied with an expiry a day in the past so the browser drops them.
 * LogoutCookie combines the UI and OAuth logouts, so a full logout clears four cookies.
 */
using System;
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Sso.Api.Host.Filters
{
    static class CookieTokenResponseExtension
    {
        public static void AddDeviceCookie(this HttpResponse response, HttpRequest request,
            string domain = "portal.example", string uid = null)
        {
            // The request's cookie check makes the device id stable: once the browser holds it,
            // later calls never replace it.
            if (request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie)) return;
            // A null uid gets a new GUID string, so each new device receives a fresh id.
            uid ??= Guid.NewGuid().ToString();
            var cookieOptions =
                new CookieOptions
                {
                    Domain = domain,
                    Expires = new DateTimeOffset(DateTime.UtcNow.AddYears(1), TimeSpan.Zero),
                    HttpOnly = true,
                    Secure = true
                };
            response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, uid, cookieOptions);
        }

        public static void AddCookie(this HttpResponse response, string name, string value,
            DateTime expire, string domain = "portal.example")
        {
            var cookieOptions =
                new CookieOptions
                {
                    Domain = domain,
                    Expires = expire,
                    HttpOnly = true,
                    Secure = true
                };

            // Emitting the removal before the Append lets the new value replace any earlier one
            // under the same name.
            response.Cookies.Delete(name);
            response.Cookies.Append(name, value, cookieOptions);
        }

        public static void LogoutCookieUi(this HttpResponse response, string domain = "portal.example")
        {
            var cookieOptions =
                new CookieOptions
                {
                    Domain = domain,
                    Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), TimeSpan.Zero)
                };

            response.Cookies.Delete(TokenResponseExtension.CsNameAuthCookie);
            response.Cookies.Append(TokenResponseExtension.CsNameAuthCookie, string.Empty, cookieOptions);

            response.Cookies.Delete(TokenResponseExtension.UiNameAuthCookie);
            response.Cookies.Append(TokenResponseExtension.UiNameAuthCookie, string.Empty, cookieOptions);
        }

        public static void LogoutCookieOAuth(this HttpResponse response, string domain = "portal.example")
        {
            var cookieOptions =
                new CookieOptions
                {
                    Domain = domain,
                    Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), TimeSpan.Zero)
                };

            response.Cookies.Delete(TokenResponseExtension.OAuthAccessToken);
            response.Cookies.Append(TokenResponseExtension.OAuthAccessToken, string.Empty, cookieOptions);

            response.Cookies.Delete(TokenResponseExtension.MySession);
            response.Cookies.Append(TokenResponseExtension.MySession, string.Empty, cookieOptions);
        }

        public static void LogoutCookie(this HttpResponse response, string domain = "portal.example")
        {
            // UI cookies are cleared first, then OAuth cookies, all on the same domain.
            response.LogoutCookieUi(domain);
            response.LogoutCookieOAuth(domain);
        }
    }
}
