/*
 * Blanks out JSON string values that start with a javascript, vbscript or livescript scheme, or
 * with a data URL of HTML, XHTML or SVG type. Leading whitespace and control characters are
 * tolerated, as is whitespace between the letters of a scheme name. CleanJsonText parses the text
 * and Clean mutates the tree in place, reporting whether anything changed. The tree is
 * re-serialized through JacksonCompatibleWriter only when something changed; otherwise the
 * caller's original text is returned unchanged.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

using TORTELIO.Pages.Dal.Json;

namespace TORTELIO.Pages.Service.Impl.Common;

/// <summary>Очистка ссылок на javascript:/vbscript:/livescript:/data:text/html в mixed-текстах (PARITY §37).</summary>
internal static class UnsafeLinks
{
    private static readonly Regex Dangerous = new(@"^[\s\x00-\x1f]*(?:j\s*a\s*v\s*a\s*s\s*c\s*r\s*i\s*p\s*t|v\s*b\s*s\s*c\s*r\s*i\s*p\s*t|l\s*i\s*v\s*e\s*s\s*c\s*r\s*i\s*p\s*t)\s*:|^[\s\x00-\x1f]*data\s*:\s*(?:text/html|application/xhtml|image/svg)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string CleanJsonText(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return json;
        }
        JToken? token;
        try
        {
            token = PagesJson.Parse(json);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // Text that is not JSON is tested as a single value and replaced by an empty string if
            // it matches.
            return Dangerous.IsMatch(json) ? string.Empty : json;
        }
        // Raw JSON.stringify(String) stays a bare string value, not an object.
        if (token is JValue { Type: JTokenType.String } str)
        {
            // The replacement is the JSON literal for an empty string, so the result stays valid
            // JSON.
            return Dangerous.IsMatch(str.Value<string>()!) ? "\"\"" : json;
        }
        if (!Clean(token))
        {
            return json;
        }
        // Rewrites in Jackson's compact insertion order.
        return JacksonCompatibleWriter.Write(token, false);
    }

    // Parity: любые javascript:/vbscript:/livescript: → "", data: text/html, …
    public static bool Clean(JToken? token)
    {
        // Only string values are matched, while objects and arrays are searched recursively.
        // Because the pattern is anchored at the start, "see javascript:x" is kept.
        bool changed = false;
        switch (token)
        {
            case JObject obj:
                foreach (var property in obj.Properties())
                {
                    if (property.Value is JValue value && value.Type == JTokenType.String && Dangerous.IsMatch(value.Value<string>()!))
                    {
                        property.Value = string.Empty;
                        changed = true;
                    }
                    else
                    {
                        changed |= Clean(property.Value);
                    }
                }
                break;
            case JArray array:
                for (int i = 0; i < array.Count; i++)
                {
                    if (array[i] is JValue value && value.Type == JTokenType.String && Dangerous.IsMatch(value.Value<string>()!))
                    {
                        array[i] = string.Empty;
                        changed = true;
                    }
                    else
                    {
                        changed |= Clean(array[i]);
                    }
                }
                break;
        }
        return changed;
    }
}
