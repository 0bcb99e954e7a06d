/*
 * Attendance answers for an event, with None = 0 meaning unset.
 */
namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    public enum AttendingType
    {
        None = 0,
        WillVisit = 1,
        NotVisit = 2,
        VisitAll = 3,
        Maybe = 4
    }
}
