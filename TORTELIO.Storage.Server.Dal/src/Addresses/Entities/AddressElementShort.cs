/*
 * Minimal address entry with a numeric object id, a name and a postal index.
 */
namespace TORTELIO.Storage.Server.Dal.Addresses.Entities
{
    public class AddressElementShort
    {
        public long ObjectId { get; set; }

        public string Name { get; set; }

        public string PostIndex { get; set; }
    }
}
