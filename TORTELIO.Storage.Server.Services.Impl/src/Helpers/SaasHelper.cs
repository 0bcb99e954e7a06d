/*
 * Detects the hosted (SaaS) deployment from message settings, and recognises addresses and mail
 * servers on the hosted mail domain.
 */
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Emails;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORTELIO.Storage.Server.Services.Impl.Helpers
{
    public static class SaasHelper
    {
        private static Regex _spaceMailRegex = new Regex(@"(?<prefix>.+)@cloudmail.example", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string SaasLoginResolve(this string email)
        {
            if (String.IsNullOrWhiteSpace(email))
                return String.Empty;

            var local = _spaceMailRegex.Match(email);
            if (!local.Success)
                return email;

            return local.Groups["prefix"].Value;
        }

        public static bool IsSaas(this IMessageSettingsService messageSettings)
        {
            // A missing app type falls back to "pack", so only an explicit "saas" counts as
            // hosted.
            var app_type = messageSettings.GetDefault(MessageKeys.AppType, "pack");
            return app_type == "saas";
        }

        private static String _domain = "cloudmail.example".ToLowerInvariant();

        public static bool IsR7SpaceEmail(this string email)
        {
            if (String.IsNullOrWhiteSpace(email))
                return false;

            return _spaceMailRegex.IsMatch(email);
        }

        public static bool IsR7SpaceServer(this EmailServer server)
        {
            // Splits the comma-separated Domains, then trims and lowercases each entry and tests
            // its suffix; a null server or null Domains makes the comparison with true yield
            // false.
            return server?.Domains?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                ?.Select(x => x.Trim())
                .Any(x => x.ToLowerInvariant().EndsWith(_domain)) == true;
        }

        public static Boolean IsEnableProjects(this IMessageSettingsService settings)
        {
            var val = settings.GetDefault(MessageKeys.IsEnableProjects, "0");
            return val == "1";
        }
    }
}
