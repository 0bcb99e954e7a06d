/*
 * Serializes a Newtonsoft JToken tree by hand into compact JSON text, optionally sorting object
 * keys by ordinal comparison at every level, and measures the UTF-8 size of that text. WriteToken
 * dispatches on token type, recursing through WriteObject and arrays and escaping text through
 * WriteString. Doubles go through FormatJavaDouble, which gets the round-trip digits and decimal
 * exponent from ParseDigits and then picks plain notation via PlainNotation or E notation.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Impl.Common;

/// <summary>
/// Canonical wire formatting of JSON responses in Jackson's order and wording.
/// Numbers follow Java's Double.toString shortest round-trip form, which equals
/// .NET's round-trippable digits with Java-style positional/exponent thresholds.
/// </summary>
public static class JacksonCompatibleWriter
{
    private const string HexDigits = "0123456789ABCDEF";

    public static string Write(JToken token, bool sortKeys)
    {
        var builder = new StringBuilder();
        WriteToken(builder, token, sortKeys);
        return builder.ToString();
    }

    /// <summary>
    /// Size is measured on unsorted output; key order never changes the byte count.
    /// </summary>
    public static int ByteLength(JToken token) => Encoding.UTF8.GetByteCount(Write(token, false));

    private static void WriteToken(StringBuilder builder, JToken token, bool sortKeys)
    {
        // A JValue holding null and a null token are both written as null.
        var type = token is JValue { Value: null } ? JTokenType.Null : token?.Type ?? JTokenType.Null;
        switch (type)
        {
            case JTokenType.Object:
                WriteObject(builder, (JObject)token!, sortKeys);
                break;
            case JTokenType.Array:
                builder.Append('[');
                bool first = true;
                foreach (var item in (JArray)token!)
                {
                    if (!first) builder.Append(',');
                    first = false;
                    WriteToken(builder, item, sortKeys);
                }
                builder.Append(']');
                break;
            case JTokenType.Integer:
                // Integers held as BigInteger keep full precision; every other integer value is
                // converted to long.
                builder.Append(((JValue)token!).Value is BigInteger big
                    ? big.ToString(CultureInfo.InvariantCulture)
                    : Convert.ToInt64(((JValue)token!).Value, CultureInfo.InvariantCulture)
                        .ToString(CultureInfo.InvariantCulture));
                break;
            case JTokenType.Float:
                builder.Append(FormatJavaDouble(Convert.ToDouble(((JValue)token!).Value, CultureInfo.InvariantCulture)));
                break;
            case JTokenType.Boolean:
                builder.Append(token!.Value<bool>() ? "true" : "false");
                break;
            case JTokenType.Null:
            case JTokenType.Undefined:
                builder.Append("null");
                break;
            // Strings, and any other token type such as dates or GUIDs, are written quoted;
            // non-string types use the token's ToString text.
            default:
                WriteString(
                    builder,
                    token!.Type == JTokenType.String ? token.Value<string>()! : token.ToString());
                break;
        }
    }

    private static void WriteObject(StringBuilder builder, JObject obj, bool sortKeys)
    {
        builder.Append('{');
        var properties = sortKeys
            ? obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)
            : obj.Properties();
        bool first = true;
        foreach (var property in properties)
        {
            if (!first) builder.Append(',');
            first = false;
            WriteString(builder, property.Name);
            builder.Append(':');
            WriteToken(builder, property.Value, sortKeys);
        }
        builder.Append('}');
    }

    private static void WriteString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                default:
                    if (ch < ' ')
                    {
                        builder.Append("\\u00").Append(HexDigits[ch >> 4]).Append(HexDigits[ch & 0xF]);
                    }
                    else
                    {
                        builder.Append(ch);
                    }
                    break;
            }
        }
        builder.Append('"');
    }

    public static string FormatJavaDouble(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "Infinity";
        if (double.IsNegativeInfinity(value)) return "-Infinity";
        if (value == 0)
        {
            // Only the sign bit tells negative zero apart, because it compares equal to 0.
            return BitConverter.DoubleToInt64Bits(value) < 0 ? "-0.0" : "0.0";
        }

        var shortest = value.ToString("R", CultureInfo.InvariantCulture);
        var negative = value < 0;
        var digits = ParseDigits(shortest, out int exponent);
        var absolute = Math.Abs(value);
        // Magnitudes in [1e-3, 1e7) print plainly: 123.45 gives "123.45" and 100 gives "100.0".
        // Outside that range E notation is used, always with at least one fractional digit: 1.5e7
        // gives "1.5E7" and 0.00012 gives "1.2E-4".
        if (absolute >= 1e-3 && absolute < 1e7)
        {
            return (negative ? "-" : string.Empty) + PlainNotation(digits, exponent);
        }
        var scientific = digits.Length == 1 ? digits + ".0" : digits[0] + "." + digits[1..];
        return (negative ? "-" : string.Empty) + scientific + "E" + exponent.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns the "R" text into significant digits without leading or trailing zeros, plus the
    /// exponent of the first digit. Trace for "0.00012": whole is "0" and fraction "00012", and the
    /// combined "000012" loses four leading zeros to become "12", so exponent = 1 - 1 - 4 = -4. For
    /// "1E+20" the written exponent 20 is added, giving digits "1" and exponent 20.
    /// </summary>
    private static string ParseDigits(string shortest, out int exponent)
    {
        var text = shortest.TrimStart('-');
        int exponentMarker = text.IndexOfAny(['E', 'e']);
        int written = 0;
        if (exponentMarker >= 0)
        {
            written = int.Parse(text[(exponentMarker + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            text = text[..exponentMarker];
        }
        int dot = text.IndexOf('.', StringComparison.Ordinal);
        string whole = dot >= 0 ? text[..dot] : text;
        string frac = dot >= 0 ? text[(dot + 1)..] : string.Empty;
        var combined = (whole + frac).TrimStart('0');
        int stripped = (whole + frac).Length - combined.Length;
        combined = combined.TrimEnd('0');
        if (combined.Length == 0) combined = "0";
        exponent = whole.Length - 1 - stripped + written;
        return combined;
    }

    private static string PlainNotation(string digits, int exponent)
    {
        if (exponent >= 0)
        {
            // Digits beyond the integer part become the fraction; otherwise the integer part is
            // zero-padded and the fraction is "0". Digits "1" with exponent 2 give "100.0"; digits
            // "12345" with exponent 2 give "123.45".
            var intPart = digits.Length > exponent + 1 ? digits[..(exponent + 1)] : digits.PadRight(exponent + 1, '0');
            var fracPart = digits.Length > exponent + 1 ? digits[(exponent + 1)..] : "0";
            return intPart + "." + fracPart;
        }
        // A negative exponent prefixes zeros: digits "5" with exponent -3 give "0.005".
        return "0." + new string('0', -exponent - 1) + digits;
    }
}
