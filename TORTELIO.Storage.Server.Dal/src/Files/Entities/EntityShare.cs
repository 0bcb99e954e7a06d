/*
 * Links an entity id to an owner and a recipient user id.
 */
namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class EntityShare
    {
        public long ToUserId { get; set; }

        public long EntityId { get; set; }

        public long OwnerId { get; set; }
    }
}
