/*
 * Storage contract for user address books and their links. Books are saved, fetched by user or by
 * ids, and deleted one at a time. Links are saved, fetched by id, by contact and book ids, by
 * request or by ids, deleted in bulk, and moved from one id to another through UpdateLinks.
 */
using System.Collections.Generic;

using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public interface IUserAddressBookRepository
    {
        List<UserAddressBookLink> GetLinkByContactIds(List<long> ids, List<long> addressBookIds);

        UserAddressBookLink GetLink(long id);

        UserAddressBook Save(UserAddressBook item);

        List<UserAddressBook> Get(User user);

        void Delete(long id);

        List<UserAddressBook> Get(List<long> ids);

        UserAddressBookLink SaveLink(UserAddressBookLink link);

        List<UserAddressBookLink> GetLinks(UserAddressBookRequest request);
        List<UserAddressBookLink> GetLinkByIds(List<long> ids);
        void DeleteLinks(List<long> ids);
        void UpdateLinks(long id, long newId);
    }

    /// <summary>
    /// Address book kinds. Main is 0 and User is 1; the rest are powers of two, from Favorite = 4
    /// up to Fs = 2048. Because Main is 0, a bitwise test cannot detect it inside a combined value.
    /// </summary>
    public enum UserAddressBookType
    {
        Main = 0,
        User = 1,
        Favorite = 1 << 2,
        Organization = 1 << 3,
        Other = 1 << 4,
        Global = 1 << 5,
        Sharing = 1 << 6,
        Trash = 1 << 7,
        Default = 1 << 8,
        External = 1 << 9,
        Video = 1 << 10,
        Fs = 1 << 11,
    }
}
