/*
 * Role list sort columns; Id = 0 is the default value.
 */
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public enum RoleSortField
    {
        Id,
        Name,
        DateOfCreate,
        ChangeDate,
        UserCount,
    }
}
