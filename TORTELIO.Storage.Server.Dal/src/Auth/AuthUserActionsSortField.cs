/*
 * Columns for sorting the auth action list; None = 0 is the default value.
 */
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public enum AuthUserActionsSortField
    {
        None = 0,
        ActionType,
        Name,
        Device,
        Os,
        Ip,
        Browser,
    }
}
