/*
 * A country with an id, a name and a hash string.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public class Country
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
    }
}
