/*
 * Declares task attributes, their links to projects and their values on tasks, with one Save
 * overload per item type.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectTaskAttributeRepository
    {
        void Update(long projectId, long oldAttributeId, long newAttributeId);

        /// <summary>
        /// A one-argument call Get(x) binds to Get(long attributeId) below, since C# prefers the
        /// overload that needs no default value; pass null explicitly to reach this one.
        /// </summary>
        List<ProjectAttributeLink> Get(long projectId, long? attributeId = null);

        List<Contracts.Projects.ProjectTaskAttribute> Get(long attributeId);

        Contracts.Projects.ProjectTaskAttribute Get(Contracts.Projects.ProjectTaskAttribute item);

        Contracts.Projects.ProjectTaskAttribute Save(Contracts.Projects.ProjectTaskAttribute item);

        Contracts.Projects.ProjectTaskAttributeValue Save(Contracts.Projects.ProjectTaskAttributeValue item);

        ProjectAttributeLink Save(ProjectAttributeLink item);

        List<Contracts.Projects.ProjectTaskAttributeValue> GetByTaskId(long taskId);

        void Delete(long projectId, long attId);

        void DeleteValue(long taskId, long attId);
    }
}
