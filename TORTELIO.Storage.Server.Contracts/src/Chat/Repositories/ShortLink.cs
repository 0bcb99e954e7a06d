/*
 * Row shape for a short link: its id and uid, the entity id and type it refers to, a user id, the
 * url and a hash.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public sealed class ShortLink
    {
        public long Id { get; set; }
        public string Uid { get; set; }
        public long EntityId { get; set; }
        public EntityTypes EntityType { get; set; }
        public long UserId { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
    }
}
