/*
 * Links an avatar id to the entity and avatar type that use it.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public class AvatarsDataRelation
    {
        public long AvatarId { get; set; }

        public long EntityId { get; set; }

        public AvatarType Type { get; set; }
    }
}
