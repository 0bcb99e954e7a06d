/*
 * Declares rights checks and grants; SharedService uses it for every entity type other than
 * documents and directories.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Rights of users and roles on entities of one type.
    /// </summary>
    public interface IAccessRightsService
    {
        /// <summary>
        /// Keyed by entity id; SharedService.GetAccess treats an id missing from the dictionary as
        /// AccessType.None.
        /// </summary>
        Dictionary<long, AccessRight> GetRights(List<long> ids, User user, EntityTypes types);

        bool HasRights(long id, User user, EntityTypes types, AccessType type);

        void AddUsers(List<long> ids, List<long> userIds, EntityTypes entityType, AccessType accessType, long? ownerId = null);

        bool DeleteEntityAccessRights(EntityTypes entityType, IEnumerable<long> entityIds);
    }
}
