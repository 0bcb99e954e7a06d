/*
 * Storage contract for background user tasks and their file links: save a task, fetch it by id or
 * by owner and id, list an owner's tasks by status, active state or all, and add or list links.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface ITaskRepository
    {
        void AddLink(TaskLinked item);

        List<TaskLinked> GetLinks(long id);

        UserTask Get(long id);

        UserTask Save(UserTask item);

        List<UserTask> Get(long userId, UserTaskStatus status);

        List<UserTask> GetActive(long userId);

        UserTask Get(long userId, long id);

        List<UserTask> GetAll(long userId);
    }
}
