/*
 * User access-right contract scoped by EntityTypes. It mirrors the role rights contract but keys
 * rights on user ids, and adds one user's rights on chosen entities. GetUserWhoHasAccessRights
 * returns only user ids, and UsersByEntity does the same for a single entity.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IUserAccessRightsRepository
    {
        List<UserAccessRight> Save(List<UserAccessRight> items);

        List<UserAccessRight> GetByOwner(long ownerId, EntityTypes entityType);

        List<UserAccessRight> GetByUser(List<long> userId, EntityTypes entityType);

        IEnumerable<UserAccessRight> Get(long userId, EntityTypes entityType, IEnumerable<long> entityIds);

        IEnumerable<UserAccessRight> Get(EntityTypes entityType, long entityId);

        IEnumerable<UserAccessRight> Get(EntityTypes entityType, List<long> entityIds);

        List<long> GetUserWhoHasAccessRights(EntityTypes type, IEnumerable<long> entityIds);

        List<long> UsersByEntity(EntityTypes entityType, long id);

        /// <summary>
        /// Both Delete overloads return a bool. The first covers whole entities; the second covers
        /// only the listed users on one entity.
        /// </summary>
        bool Delete(EntityTypes entityType, IEnumerable<long> entityIds);

        bool Delete(EntityTypes entityType, long entityId, IEnumerable<long> userIds);
    }
}
