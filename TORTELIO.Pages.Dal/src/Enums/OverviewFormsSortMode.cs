/*
 * Same names as FormSortMode minus the ORDER entries, so the numeric values differ between the two
 * enums.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum OverviewFormsSortMode
    {
        NAME_ASC,
        NAME_DESC,
        CREATED_AT_DESC,
        CREATED_AT_ASC,
        UPDATED_AT_DESC,
        UPDATED_AT_ASC,
        RESPONSES_COUNT_DESC,
        RESPONSES_COUNT_ASC
    }
}
