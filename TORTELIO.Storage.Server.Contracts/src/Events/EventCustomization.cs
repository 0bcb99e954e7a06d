/*
 * Pairs an event with a user and that user's optional category id.
 */
namespace TORTELIO.Storage.Server.Contracts.Events
{
    public sealed class EventCustomization
    {
        public long EventId { get; set; }

        public long UserId { get; set; }

        public int? CategoryId { get; set; }
    }
}
