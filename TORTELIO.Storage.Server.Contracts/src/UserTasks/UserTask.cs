using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
namespace TORTELIO.Storage.Server.Contracts.UserTasks
{
    public sealed class UserTask
    {
        public long Id { get; set; }

        public UserTaskType Type { get; set; }

        public UserTaskStatus Status { get; set; }

        /// <summary>
        /// A double with no range enforced here.
        /// </summary>
        public double Percent { get; set; }

        /// <summary>
        /// Id Пользователя, которому принадлежит задача (ссылается на общую базу пользователей)
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Id Провайдера, которому принадлежит задача (отличен от UserId для публичных ссылок)
        /// </summary>
        public long OwnerId { get; set; }

        /// <summary>
        /// Id Родительской задачи
        /// </summary>
        public long? ParentId { get; set; }

        public string Json { get; set; }

        /// <summary>
        /// Register, Start and Unknown all count as active, so a task in an unknown state is
        /// treated as still running. Every other status is not active.
        /// </summary>
        public bool IsActive()
        {
            return Status == UserTaskStatus.Register
                || Status == UserTaskStatus.Start
                || Status == UserTaskStatus.Unknown;
        }
    }
}
