/*
 * Pairs an id with a total count and an unread count.
 */
namespace TORTELIO.Storage.Server.Dal.Entities
{
    public sealed class Counters
    {
        public long Id { get; set; }
        public long TotalCount { get; set; }
        public long UnreadCount { get; set; }
    }
}
