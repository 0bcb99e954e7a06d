/*
 * A user's background job with its type, status, progress percent, owner id and a JSON payload
 * string.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public sealed class UserTask
    {
        public long Id { get; set; }

        public UserTaskType Type { get; set; }

        public UserTaskStatus Status { get; set; }

        public double Percent { get; set; }

        public long UserId { get; set; }

        public string Json { get; set; }

        /// <summary>
        /// Register, Start and Unknown count as active; Done and Error do not, and aliases such as
        /// Pending or Run count by their shared value.
        /// </summary>
        public bool IsActive()
        {
            return Status == UserTaskStatus.Register || Status == UserTaskStatus.Start || Status == UserTaskStatus.Unknown;
        }
    }
}
