/*
 * Role access-right contract scoped by EntityTypes. Rights are saved as a list and read by owner,
 * by role ids, by entity ids or by a combination. They are deleted for whole entities or for
 * selected roles on one entity. RolesByEntity returns only role ids.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IRoleAccessRightsRepository
    {
        List<RoleAccessRight> Save(List<RoleAccessRight> items);

        List<RoleAccessRight> GetByOwner(long ownerId, EntityTypes type);

        List<RoleAccessRight> GetByRole(List<long> roleIds, EntityTypes type);

        IEnumerable<RoleAccessRight> Get(EntityTypes entityType, List<long> entityIds);

        IEnumerable<RoleAccessRight> Get(EntityTypes entityType, long entityId);

        List<RoleAccessRight> Get(IEnumerable<long> roleIds, EntityTypes type, List<long> entityIds);

        List<long> RolesByEntity(long id, EntityTypes entityType);

        bool Delete(EntityTypes entityType, IEnumerable<long> entityIds);

        bool Delete(EntityTypes entityType, long entityId, IEnumerable<long> roleIds);
    }
}
