/*
 * User list sort columns; Login = 0 is the default value.
 */
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public enum UserSortField
    {
        Login = 0,
        Name,
        Email,
        Surname,
        Department,
        Company,
        City,
        FullName,
    }
}
