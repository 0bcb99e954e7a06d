/*
 * Abstract base for an access grant: the entity's id and int type, the access type, a principal id
 * and an optional owner id.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Entities
{
    public abstract class AccessRightBase
    {
        /// <summary>
        /// Each subclass returns a fixed Kind, Role or User.
        /// </summary>
        public abstract AccessRightKind Kind { get; }

        public long EntityId { get; set; }

        public int EntityType { get; set; }

        public AccessType Type { get; set; }

        public long PrincipalId { get; set; }

        public long? OwnerId { get; set; }
    }
}
