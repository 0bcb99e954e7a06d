/*
 * Explicit values 0 to 3, so levels compare numerically from NONE up to FULL.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum FormAccess
    {
        NONE = 0,
        VIEW = 1,
        EDIT = 2,
        FULL = 3
    }
}
