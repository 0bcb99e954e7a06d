/*
 * Formats a DateTime as UTC ISO-8601 text, treating Unspecified as local time, and drops
 * fractional seconds when they are zero or trims them to 3, 6 or 9 digits. For 123 ms, 1,230,000
 * ticks × 100 = 123000000 ns, which is written as "123".
 */
using System.Globalization;

namespace TORTELIO.Pages.Service.Impl.Common;

public static class JavaTime
{
    public static string ToIsoInstant(DateTime value)
    {
        var universal = value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
        var baseText = universal.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        var fraction = universal.Ticks % TimeSpan.TicksPerSecond;
        if (fraction == 0)
        {
            return baseText + "Z";
        }
        var all = (fraction * 100).ToString("D9", CultureInfo.InvariantCulture);
        var trimmed = all.EndsWith("000000", StringComparison.Ordinal) ? all[..3]
            : all.EndsWith("000", StringComparison.Ordinal) ? all[..6]
            : all;
        return baseText + "." + trimmed + "Z";
    }
}
