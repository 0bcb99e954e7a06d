/*
 * Plain data record for one access right: the entity type, access type, whether access is granted,
 * its kind and the principal it applies to.
 */
using TORTELIO.Storage.Server.Contracts;
using Newtonsoft.Json;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    public sealed class AccessRight
    {
        public long Id { get; set; }

        public EntityTypes EntityType { get; set; }

        public AccessType Type { get; set; }

        public bool HasAccess { get; set; }

        public AccessRightKind Kind { get; set; }

        public long PrincipalId { get; set; }
    }
}
