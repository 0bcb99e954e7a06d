/*
 * Declares saving a project label, listing a project's labels, and deleting one label or every
 * label of a project.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectLabelRepository
    {
        ProjectLabel Save(ProjectLabel item);

        List<ProjectLabel> GetByProject(long projectId);

        void Delete(long id);

        void DeleteByProjectId(long id);
    }
}
