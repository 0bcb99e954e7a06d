/*
 * Bulk-load contract for address data. Each Add method takes a whole list of one kind: six methods
 * take AddressElement lists by object kind, four take AddressType catalogs and one takes parent
 * relations. IsExists takes no arguments and returns a bool.
 */
using System.Collections.Generic;

using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public interface IUploadAddressRepository
    {
        void AddAddresses(List<AddressElement> elements);

        void AddApartments(List<AddressElement> elements);

        void AddHouses(List<AddressElement> elements);
        
        void AddRooms(List<AddressElement> elements);

        void AddSteads(List<AddressElement> elements);

        void AddCarPlaceses(List<AddressElement> elements);

        void AddAddrTypes(List<AddressType> elements);

        void AddHouseTypes(List<AddressType> elements);

        void AddApartmentTypes(List<AddressType> elements);

        void AddRoomTypes(List<AddressType> elements);

        void AddRelations(List<AddressRelation> elements);

        bool IsExists();
    }
}
