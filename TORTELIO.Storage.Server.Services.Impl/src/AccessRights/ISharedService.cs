using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Sharing entities with users and roles.
    /// </summary>
    public interface ISharedService
    {
        /// <summary>
        /// Whether the user holds at least the given right on the entity; by default any right.
        /// </summary>
        bool HasRights(EntityTypes entityType, long entityId, User user, AccessType accessType = AccessType.None);

        AccessRightResponse CheckAccessRightResponse(EntityTypes entityType, long entityId, User user);

        /// <summary>
        /// The right the user holds on the entity.
        /// </summary>
        AccessType GetAccess(EntityTypes entityType, long entityId, User user);

        void ShareEntity(ShareEntityRequest request, ApiContext context);

        void UnShare(User user, EntityTypes entityType, long entityId);

        /// <summary>
        /// Takes the entity's right away from one user or one role.
        /// </summary>
        void Delete(User user, EntityTypes entityType, long entityId, long? userId, long? roleId);
    }
}
