/*
 * Two permission handling modes with explicit values 0 and 1.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum PagePermissionHandling
    {
        INHERIT_PARENT = 0,
        KEEP_OVERRIDES = 1
    }
}
