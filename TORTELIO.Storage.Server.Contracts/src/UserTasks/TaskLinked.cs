/*
 * Associates a task id with a file id and a user id.
 */
namespace TORTELIO.Storage.Server.Contracts.UserTasks
{
    public sealed class TaskLinked
    {
        public long TaskId { get; set; }

        public long FileId { get; set; }

        public long UserId { get; set; }
    }
}
