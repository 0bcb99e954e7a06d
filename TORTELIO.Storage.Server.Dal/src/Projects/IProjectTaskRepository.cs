/*
 * Declares project tasks, their task types and the links between tasks. It covers saving, reads by
 * request, id, ids or key, counters, ordering within a project, flag updates, and deletes by ids
 * or by project.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectTaskRepository
    {
        Contracts.Projects.ProjectTask Save(Contracts.Projects.ProjectTask item);

        void UpdateStatus(long oldStatusId, long? newStatusId);

        /// <summary>
        /// newUserId is optional and nullable, so a call may pass no replacement for oldUserId
        /// across the listed projects.
        /// </summary>
        void ResetUser(List<long> projectIds, long oldUserId, long? newUserId = null);

        /// <summary>
        /// Same shape as ResetUser but for a set of role ids, with newId optional and nullable.
        /// </summary>
        void ResetRole(List<long> projectIds, List<long> roleIds, long? newId = null);

        void UpdateHasAttachment(long id, bool has);

        void UpdateHasLink(long id, bool has);

        void UpdateHasAttribute(long id, bool has);

        List<Contracts.Projects.ProjectTask> Get(GetProjectTaskRequest request);

        List<Counters> GetCounters(GetProjectTaskRequest request);

        Contracts.Projects.ProjectTask Get(long id);

        List<Contracts.Projects.ProjectTask> Get(List<long> ids);

        /// <summary>
        /// Task order is per project: both UpdateOrder and GetNextOrder take the project id, unlike
        /// the project-level ordering in IProjectRepository.
        /// </summary>
        void UpdateOrder(long projectId, long id, long newOrder);

        long GetNextOrder(long projectId);

        Contracts.Projects.ProjectTask Get(string key);

        void Delete(List<long> ids);

        void DeleteByProjectId(long id);

        List<ProjectTaskType> GetTypes(long projectId);

        List<ProjectTaskType> GetTypesByIds(List<long> ids);

        void DeleteTypes(List<long> ids);

        Contracts.Projects.ProjectTaskLink SaveLink(Contracts.Projects.ProjectTaskLink item);

        List<Contracts.Projects.ProjectTaskLink> GetLinks(List<long> taskIds);

        Contracts.Projects.ProjectTaskLink GetLinkById(long id);

        void DeleteLink(List<long> ids);

        void DeleteLinks(long projectId);

        void DeleteLinkByTaskIds(List<long> ids);

        List<ProjectTaskType> Save(List<ProjectTaskType> items);
    }
}
