/*
 * Access grant whose Kind is always Role. Every other field comes from AccessRightBase.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Entities
{
    public sealed class RoleAccessRight : AccessRightBase
    {
        public override AccessRightKind Kind => AccessRightKind.Role;
    }
}
