/*
 * A named, colored event category with a sort order and optional icon, customer and user ids; data
 * only.
 */
namespace TORTELIO.Storage.Server.Contracts.Events
{
    public sealed class EventCategory
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public int Order { get; set; }

        public long? IconId { get; set; }

        public long? CustomerId { get; set; }

        public long? UserId { get; set; }
    }
}
