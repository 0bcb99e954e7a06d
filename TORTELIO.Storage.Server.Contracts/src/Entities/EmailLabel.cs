/*
 * A colored email label with a name, a hash and an optional owner id.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailLabel
    {
        public long Id { get; set; }


        public string Name { get; set; }


        public string Hash { get; set; }


        public string Color { get; set; }


        public long? OwnerId { get; set; }
    }
}
