/*
 * Returns the caller's remote address as IPv4 text, or null when connection or address is missing.
 */
using Microsoft.AspNetCore.Http;

namespace TORTELIO.Sso.Api.Host.Filters
{
    public static class FixUserActivityExtension
    {
        public static string GetIp(this HttpContext context)
        {
            return context.Connection?.RemoteIpAddress?.MapToIPv4()?.ToString();
        }
    }
}
