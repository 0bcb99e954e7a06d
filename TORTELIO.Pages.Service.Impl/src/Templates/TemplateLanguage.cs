/*
 * Chooses a lowercase primary language code, then picks localized text from an i18n JSON object.
 * Resolve prefers an explicit lang, then the first Accept-Language entry, then "ru". Localize
 * tries the requested language, then "ru", then "en", then the first non-blank string property.
 */
using Newtonsoft.Json.Linq;
namespace TORTELIO.Pages.Service.Impl.Templates
{
    internal static class TemplateLanguage
    {
        private const string Default = "ru";

        public static string Resolve(string lang, string acceptLanguage)
        {
            if (!string.IsNullOrWhiteSpace(lang))
            {
                return Normalize(lang);
            }

            if (!string.IsNullOrWhiteSpace(acceptLanguage))
            {
                // Only the first comma-separated entry is used: "en-US,en;q=0.9" resolves to "en".
                return Normalize(acceptLanguage.Split(',')[0]);
            }

            return Default;
        }

        public static string Localize(JObject i18n, string lang)
        {
            if (i18n is null || !i18n.HasValues)
            {
                return string.Empty;
            }

            // With i18n {"en":"Hi","ru":""} and lang "de", "de" is missing and "ru" is blank, so
            // "Hi" is returned; a null lang is skipped.
            foreach (var candidate in new[] { lang, Default, "en" })
            {
                var text = Text(candidate is not null ? i18n[candidate] : null);
                if (text is not null)
                {
                    return text;
                }
            }

            foreach (var property in i18n.Properties())
            {
                var text = Text(property.Value);
                if (text is not null)
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps the part before the first '-' or '_' and lowercases it: "pt_BR" gives "pt". A
        /// blank entry, such as the first item of " ,en", gives "ru".
        /// </summary>
        private static string Normalize(string lang)
        {
            var value = lang.Trim();
            if (value.Length == 0)
            {
                return Default;
            }

            var dash = value.IndexOf('-', StringComparison.Ordinal);
            if (dash >= 0)
            {
                value = value[..dash];
            }

            var underscore = value.IndexOf('_', StringComparison.Ordinal);
            if (underscore >= 0)
            {
                value = value[..underscore];
            }

            return value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Text(JToken token)
            => token is not null && token.Type == JTokenType.String && !string.IsNullOrWhiteSpace(token.Value<string>())
                ? token.Value<string>()
                : null;
    }
}
