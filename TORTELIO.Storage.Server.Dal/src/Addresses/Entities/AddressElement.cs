/*
 * Full address element, adding a GUID, nullable level and type id, two status flags and a parent
 * id to the short record.
 */
namespace TORTELIO.Storage.Server.Dal.Addresses.Entities
{
    public class AddressElement: AddressElementShort
    {
        public string ObjectGUID { get; set; }

        public int? Level { get; set; }

        public int? TypeId { get; set; }

        public bool IsActual { get; set; }

        public bool IsActive { get; set; }

        public long ParentId { get; set; }
    }
}
