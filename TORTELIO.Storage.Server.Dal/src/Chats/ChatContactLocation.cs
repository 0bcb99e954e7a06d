
/*
 * Join row linking one contact id to one location id, with its own Id.
 */
namespace TORTELIO.Storage.Server.Dal.Chats
{
    public sealed class ChatContactLocation
    {
        public long Id { get; set; }

        public long LocationId { get; set; }

        public long ContactId { get; set; }
    }
}
