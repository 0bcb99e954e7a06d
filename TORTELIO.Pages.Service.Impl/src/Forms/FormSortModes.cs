/*
 * Turns sort requests into the two sort enums. TryParse matches a whole enum member name after
 * trimming and uppercasing. A legacy pair of a field name and a direction is first checked by
 * TryLegacy, then mapped by FromLegacyPrivate or FromLegacyOverview. Unknown fields or directions
 * give false or null rather than an exception.
 */
namespace TORTELIO.Pages.Service.Impl.Forms;

using System.Globalization;
using TORTELIO.Pages.Dal.Enums;

internal static class FormSortModes
{
    /// <summary>
    /// Compares ordinally against each member's name, so " name_asc " becomes "NAME_ASC" and
    /// matches, while numeric text such as "3" matches nothing; on failure mode stays at default.
    /// </summary>
    public static bool TryParse<T>(string? value, out T mode) where T : struct, Enum
    {
        mode = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim().ToUpperInvariant();
        foreach (var candidate in Enum.GetValues<T>())
        {
            if (string.Equals(candidate.ToString(), normalized, StringComparison.Ordinal))
            {
                mode = candidate;
                return true;
            }
        }

        return false;
    }

    public static FormSortMode? FromLegacyPrivate(string? sortBy, string? order)
    {
        if (!TryLegacy(sortBy, order, out var field, out var asc))
            return null;

        // Example: sortBy "CreatedAt" with order "DESC" gives CREATED_AT_DESC; four spellings all
        // map to the responses-count modes.
        return field switch
        {
            "order" => asc ? FormSortMode.ORDER_ASC : FormSortMode.ORDER_DESC,
            "name" => asc ? FormSortMode.NAME_ASC : FormSortMode.NAME_DESC,
            "createdat" => asc ? FormSortMode.CREATED_AT_ASC : FormSortMode.CREATED_AT_DESC,
            "updatedat" => asc ? FormSortMode.UPDATED_AT_ASC : FormSortMode.UPDATED_AT_DESC,
            "responsescount" or "responses_count" or "submitcount" or "submit_count" => asc ? FormSortMode.RESPONSES_COUNT_ASC : FormSortMode.RESPONSES_COUNT_DESC,
            _ => null,
        };
    }

    public static OverviewFormsSortMode? FromLegacyOverview(string? sortBy, string? order)
    {
        if (!TryLegacy(sortBy, order, out var field, out var asc))
            return null;

        // Same mapping as the private one but without an "order" field, so that field yields null
        // here.
        return field switch
        {
            "name" => asc ? OverviewFormsSortMode.NAME_ASC : OverviewFormsSortMode.NAME_DESC,
            "createdat" => asc ? OverviewFormsSortMode.CREATED_AT_ASC : OverviewFormsSortMode.CREATED_AT_DESC,
            "updatedat" => asc ? OverviewFormsSortMode.UPDATED_AT_ASC : OverviewFormsSortMode.UPDATED_AT_DESC,
            "responsescount" or "responses_count" or "submitcount" or "submit_count" => asc ? OverviewFormsSortMode.RESPONSES_COUNT_ASC : OverviewFormsSortMode.RESPONSES_COUNT_DESC,
            _ => null,
        };
    }

    private static bool TryLegacy(string? sortBy, string? order, out string field, out bool asc)
    {
        field = null!;
        asc = true;
        if (string.IsNullOrWhiteSpace(sortBy))
            return false;
        field = sortBy.Trim().ToLower(CultureInfo.InvariantCulture);
        // A blank order means ascending; any word other than asc or desc makes the whole request
        // fail, even when the field is valid.
        var direction = string.IsNullOrWhiteSpace(order) ? "asc" : order.Trim().ToLower(CultureInfo.InvariantCulture);
        if (direction != "asc" && direction != "desc")
            return false;
        asc = direction == "asc";
        return true;
    }
}
