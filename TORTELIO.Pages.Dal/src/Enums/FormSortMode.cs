/*
 * Ten form sort modes; unlike OverviewFormsSortMode, this enum starts with ORDER_ASC and
 * ORDER_DESC.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum FormSortMode
    {
        ORDER_ASC,
        ORDER_DESC,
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
