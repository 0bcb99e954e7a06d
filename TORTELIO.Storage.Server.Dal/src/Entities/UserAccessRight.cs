/*
 * Access grant whose Kind is always User. Every other field comes from AccessRightBase.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Entities
{
    public sealed class UserAccessRight : AccessRightBase
    {
        public override AccessRightKind Kind => AccessRightKind.User;
    }
}
