/*
 * Declares the operations on project attachments: saving one, reading by id, by project id or by
 * entity ids of one EntityTypes value, and deleting by id, by project id or by entity.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectAttachmentRepository
    {
        List<Contracts.Projects.ProjectAttachment> GetByProjectId(long id);

        Contracts.Projects.ProjectAttachment Save(Contracts.Projects.ProjectAttachment item);

        List<Contracts.Projects.ProjectAttachment> Get(List<long> entityIds, EntityTypes entityType);

        Contracts.Projects.ProjectAttachment Get(long id);

        void Delete(long id);

        void DeleteByProjectId(long id);

        void Delete(long entityId, EntityTypes entityType);
    }
}
