/*
 * Catalog entry for an address type, with an id, full and short names, and a level.
 */
namespace TORTELIO.Storage.Server.Dal.Addresses.Entities
{
    public class AddressType
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string ShortName { get; set; }

        /// <summary>
        /// Non-nullable here, unlike the nullable Level on AddressElement.
        /// </summary>
        public int Level { get; set; }
    }
}
