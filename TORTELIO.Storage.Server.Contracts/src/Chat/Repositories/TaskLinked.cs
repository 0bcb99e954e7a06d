/*
 * Ties a task id to a file id and a user id.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public sealed class TaskLinked
    {
        public long TaskId { get; set; }

        public long FileId { get; set; }

        public long UserId { get; set; }
    }
}
