/*
 * Declares reads of projects by ids, key, user or as children of given ids, together with saving,
 * deleting and ordering them. Also declares their status types, which are read per entity ids and
 * EntityTypes, as defaults per EntityTypes, or singly by id, and are saved as a batch.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectRepository
    {
        long GetNextOrder();

        void UpdateOrder(long id, long newOrder);

        List<Project> GetChildren(List<long> ids);

        void Delete(long id);

        List<Project> Get(List<long> ids);

        Project Get(string key);

        List<Project> GetByUserId(long id);

        Project Save(Project item);

        long GetNextId(long id);

        List<ProjectStatusType> GetStatusTypes(List<long> entityIds, EntityTypes entityType);

        List<ProjectStatusType> GetStatusTypesDefault(EntityTypes entityType);

        void DeleteStatusTypes(long id);

        ProjectStatusType GetStatusTypes(long id);

        List<ProjectStatusType> Save(List<ProjectStatusType> items);
    }
}
