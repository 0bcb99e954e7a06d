/*
 * Declares saving, reading and deleting project task activities, read by request, by project or by
 * id, and deleted by ids or by whole project.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectTaskActivityRepository
    {
        Contracts.Projects.ProjectTaskActivity Save(Contracts.Projects.ProjectTaskActivity item);

        List<Contracts.Projects.ProjectTaskActivity> Get(ProjectTaskActivityRequest request);

        void DeleteProject(long projectId);

        void Delete(List<long> ids);

        List<Contracts.Projects.ProjectTaskActivity> GetByProjectId(long id);

        Contracts.Projects.ProjectTaskActivity Get(long id);

        /// <summary>
        /// Sets the activity's attachment flag to the value passed.
        /// </summary>
        void UpdateHasAttachment(long id, bool has);
    }
}
