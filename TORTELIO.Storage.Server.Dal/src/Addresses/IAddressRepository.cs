/*
 * Read contract for address elements: one element by id and kind, a search by text terms within
 * given parent ids and kind, or the elements up the tree from an id.
 */
using System.Collections.Generic;

using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public interface IAddressRepository
    {
        AddressElement Get(long id, AddressObjType type);

        IEnumerable<AddressElement> Search(List<string> search, List<long> parentIds, AddressObjType type);

        IEnumerable<AddressElement> GetUpTree(long id);
    }
}
