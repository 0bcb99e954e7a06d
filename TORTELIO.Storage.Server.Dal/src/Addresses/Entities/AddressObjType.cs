/*
 * Address object kinds, numbered from None = 0 to Carplace = 6.
 */
namespace TORTELIO.Storage.Server.Dal.Addresses.Entities
{
    public enum AddressObjType
    {
        None = 0,

        Address,
        
        House,

        Appartment,

        Room,

        Steads,

        Carplace,

        /// <summary>
        /// Alias with the same value (1) as Address, so a switch cannot have cases for both.
        /// </summary>
        AddressObj = Address
    }
}
