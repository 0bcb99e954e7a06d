/*
 * Derives caller details from a request: GetApiContext pairs the address GetIp picks with the
 * User-Agent header, and a nullable DateTime is turned into UTC with null passed through
 * unchanged.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Server.Api.Host.Extensions
{
    public static class RequestExtensions
    {
        /// <summary>
        /// The caller's address: X-Real-IP, else the first X-Forwarded-For entry, else the
        /// connection's remote address.
        /// </summary>
        public static string GetIp(this HttpRequest request)
        {
            var realIp = request.Headers[TokenResponseExtension.NameRealIpHeader].ToString();
            if (!string.IsNullOrWhiteSpace(realIp))
                return realIp.Trim();
            var forwarded = request.Headers[TokenResponseExtension.NameForwardedForHeader].ToString();
            if (!string.IsNullOrWhiteSpace(forwarded))
                return forwarded.Split(',').First().Trim();
            // Without either header, the connection's address is mapped to IPv4 form; a missing
            // remote address yields null.
            return request.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
        }

        public static ApiContext GetApiContext(this HttpRequest request)
        {
            return new ApiContext(request.GetIp(), request.Headers.UserAgent.ToString());
        }

        public static System.DateTime? ToUniversalTime(this System.DateTime? date)
        {
            return date?.ToUniversalTime();
        }
    }
}
