/*
 * Deleted is -1 and an unassigned value reads as InActive (0); the other values run up to Custom
 * at 6.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Статус проекта
    /// </summary>
    public enum ProjectStatus
    {
        Deleted = -1,
        InActive = 0,
        Active = 1,

        BeExecuted = 2,
        InProcess = 3,
        Done = 4,
        Closed = 5,

        Custom = 6
    }
}
