/*
 * Deleted is -1; an unassigned value reads as InActive (0).
 */
namespace TORTELIO.Storage.Server.Contracts.Entities.Calendar
{
    public enum CalendarStatus
    {
        Deleted   = -1,
        InActive = 0,
        Active    = 1,
    }
}
