/*
 * Same four names and values as FormAccess, from NONE = 0 to FULL = 3.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum PageAccess
    {
        NONE = 0,
        VIEW = 1,
        EDIT = 2,
        FULL = 3
    }
}
