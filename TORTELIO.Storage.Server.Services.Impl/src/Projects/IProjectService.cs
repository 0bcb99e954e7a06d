/*
 * Declares the project operations that ProjectService implements. Each operation checks the
 * caller's project rights before touching a repository, and throws ApiException with NotFound or
 * AccessDenied instead of returning nothing. Methods that take the id of a task, sprint,
 * attachment, status or link check rights on the project that item belongs to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Services.Impl.Projects.Entities;
using ProjectAttachment = TORTELIO.Storage.Server.Contracts.Projects.ProjectAttachment;
using ProjectTaskActivity = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivity;
using ProjectTaskAttributeValue = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttributeValue;
using ProjectTaskLink = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskLink;

namespace TORTELIO.Storage.Server.Services.Impl.Projects
{
    /// <summary>
    /// Projects with their tasks, statuses, sprints, attachments, links and attributes, as the
    /// user may see and change them.
    /// </summary>
    public interface IProjectService
    {
        List<ProjectModel> GetProjects(User user);

        ProjectModel GetProject(User user, long id);

        /// <summary>
        /// Unlike the id overload, ProjectService returns null for an unknown key instead of
        /// throwing.
        /// </summary>
        ProjectModel GetProject(User user, string key);

        /// <summary>
        /// Returns the stored project, or null, without any rights check.
        /// </summary>
        Project GetProjectShort(long id);

        /// <summary>
        /// Id 0 creates a project owned by the user; otherwise Edit is required. A non-null UserIds
        /// replaces the member list.
        /// </summary>
        ProjectModel Save(ProjectModel model, User user);

        /// <summary>
        /// Needs FullAccess, and removes the project's tasks, links, activities, attachments,
        /// sprints and rights with it.
        /// </summary>
        void DeleteProject(long id, User user);

        void UpdateProjectOrder(long id, long order, User user);

        /// <summary>
        /// Sends the project's invitation link to the e-mail address.
        /// </summary>
        void SendInvite(LinkDataModel link, string email, User user);

        List<ProjectStatusType> GetStatusTypes(ProjectEntityStatusesRequest request, User user);

        List<ProjectStatusType> Save(List<ProjectStatusType> items, User user);

        /// <summary>
        /// Items in the deleted status move to newId.
        /// </summary>
        void DeleteStatus(long id, long? newId, User user);

        ProjectSprint Save(ProjectSprint sprint, User user);

        void DeleteSprint(long id, User user);

        ProjectAttachment Save(ProjectAttachment attachment, User user);

        Tuple<Stream, FileEntity> GetAttachment(long id, User user);

        void DeleteAttachment(long id, User user);

        /// <summary>
        /// Narrows request.ProjectIds in place to the projects request.User can see before
        /// querying.
        /// </summary>
        List<ProjectTaskModel> Get(GetProjectTaskRequest request);

        List<Counters> GetCounters(GetProjectTaskRequest request);

        ProjectTaskModel GetTask(long id, User user);

        ProjectTaskModel GetTask(string key, User user);

        ProjectTaskModel Save(ProjectTaskModel task, User user);

        void DeleteTask(long id, User user);

        void UpdateTaskStatus(long id, long? status, User user);

        void UpdateOrder(long id, long order, User user);

        List<ProjectTaskType> GetTypes(long projectId, User user);

        ProjectTaskType Save(ProjectTaskType type, User user);

        void DeleteTypes(List<long> ids, User user);

        List<ProjectTaskActivity> Get(ProjectTaskActivityRequest request);

        /// <summary>
        /// Changing an existing activity is allowed only for its author.
        /// </summary>
        ProjectTaskActivity Save(ProjectTaskActivity activity, User user);

        void DeleteActivity(List<long> ids, User user);

        ProjectTaskAttributeValue SaveAttributeValue(ProjectTaskAttributeValue value, User user);

        void DeleteAttributeFromTask(long id, long attributeId, User user);

        /// <summary>
        /// Requires Edit on the source task's project but only Read on the target's, so links may
        /// point into other readable projects.
        /// </summary>
        ProjectTaskLink SaveLink(ProjectTaskLink link, User user);

        List<ProjectTaskLink> GetLinks(List<long> taskIds, User user);

        void DeleteLinks(long id, User user);

        List<ProjectAttributeLink> GetAttLinks(long projectId, User user);

        ProjectAttributeLink Save(ProjectAttributeLink link, User user);

        void DeleteAttribute(long projectId, long attributeId, User user);
    }
}
