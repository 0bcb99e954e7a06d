/*
 * Extension that pulls the leading host label out of a URL string.
 */
using System.Text.RegularExpressions;

namespace TORTELIO.Payments.Contracts.Helpers
{
    public static class ProfileHelpers
    {
        private static Regex _regex = new Regex(@"(?<=\/\/)[^.]+");

        public static string GetAlias(this string url)
        {
            var m = _regex.Match(url);
            if (m.Success) return m.Value;

            return string.Empty;
        }
    }
}
