/*
 * Declares saving, reading and deleting project sprints; the list read takes the same
 * GetProjectTaskRequest that IProjectTaskRepository uses for tasks.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectSprintRepository
    {
        ProjectSprint Save(ProjectSprint item);

        List<ProjectSprint> Get(GetProjectTaskRequest request);

        ProjectSprint Get(long id);

        void Delete(long id);

        void DeleteByProjectId(long id);
    }
}
