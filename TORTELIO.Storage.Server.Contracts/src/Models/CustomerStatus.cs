/*
 * An unassigned value reads as Disabled (0), not Active (1).
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    public enum CustomerStatus
    {
        Disabled = 0,
        Active = 1
    }
}
