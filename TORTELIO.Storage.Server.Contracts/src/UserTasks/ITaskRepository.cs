/*
 * Declares UserTask storage: save tasks, read them by id or by user with status and type filters,
 * and link them through TaskLinked records.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Contracts.UserTasks
{
    public interface ITaskRepository
    {
        void AddLink(TaskLinked item);
        List<TaskLinked> GetLinks(long id, long userId);
        UserTask Get(long id);
        UserTask Save(UserTask item);
        List<UserTask> Get(long userId, UserTaskStatus status);
        List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type);
        List<UserTask> GetActive(long userId);
        /// <summary>
        /// Differs from Get(id) only by the added user id argument; both return a single UserTask.
        /// </summary>
        UserTask Get(long userId, long id);

        /// <summary>
        /// Получить список задач
        /// </summary>
        /// <param name="userId">Id пользователя получателя задачи</param>
        /// <param name="type">Тип задачи</param>
        /// <param name="parentId">Id родительской задачи</param>
        List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null);
    }
}
