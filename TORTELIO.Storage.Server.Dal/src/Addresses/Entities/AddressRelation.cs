/*
 * Links an address object id to a parent id, tagged with the object's kind.
 */
namespace TORTELIO.Storage.Server.Dal.Addresses.Entities
{
    public class AddressRelation
    {
        public long ObjectId { get; set; }

        public long ParentId { get; set; }
        
        public AddressObjType ObjectType { get; set; }
    }
}
