/*
 * An unassigned value reads as Disabled (0); Expired is 3.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    public enum AccessTokenStatus
    {
        Disabled = 0,
        Active = 1,
        Refreshed = 2,

        Expired = 3
    }
}
