/*
 * Static helpers that parse JSON text into Newtonsoft tokens, write tokens back as compact text,
 * deep-clone them and read one property as a string. ParseObject builds on Parse, and both turn
 * null, empty or whitespace input into null.
 */
using System;
using System.Globalization;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Json
{
    /// <summary>
    /// One JSON policy for editor configuration/content/version payloads.
    ///
    /// Floating-point numbers are parsed as doubles with the invariant culture;
    /// <see cref="DateParseHandling.None" /> keeps date-like strings as plain strings.
    /// </summary>
    public static class PagesJson
    {
        public static JObject ParseObject (string? json)
        {
            // The as cast also turns a valid array or scalar into null; for example, "[1,2]" gives
            // null.
            return Parse (json) as JObject;
        }

        public static JToken Parse (string? json)
        {
            if (string.IsNullOrWhiteSpace (json))
                return null;

            using var reader = new JsonTextReader (new StringReader (json)) {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
                Culture = CultureInfo.InvariantCulture
            };

            // ReadFrom reads one token; text that is not valid JSON throws a JsonReaderException.
            return JToken.ReadFrom (reader);
        }

        public static string? Write (JToken? token)
        {
            return token?.ToString (Formatting.None);
        }

        public static T? Clone<T> (T? token) where T : JToken
        {
            return (T?)token?.DeepClone ();
        }

        public static string? GetString (JObject? obj, string name)
        {
            ArgumentNullException.ThrowIfNull (name);

            var value = obj?[name];
            if (value == null || value.Type == JTokenType.Null)
                return null;

            // Non-string values come back as compact JSON text; for example, 5 gives "5" and true
            // gives "true", while a missing name or an explicit JSON null gives null.
            return value.Type == JTokenType.String
                ? value.Value<string> ()
                : value.ToString (Formatting.None);
        }
    }
}
