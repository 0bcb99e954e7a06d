/*
 * Two role names; ROLE_USER is 0, which is also the enum's default value.
 */
namespace TORTELIO.Pages.Dal.Enums
{
    public enum RoleName
    {
        ROLE_USER,
        ROLE_ADMIN
    }
}
