/*
 * Declares the address-book operations: reading, saving, moving and deleting books and their
 * links, searching contacts, and making sure a contact exists. Every mutating member takes the
 * acting User. SaveLink has two overloads: one saves a single UserAddressBookLink and returns it,
 * and the other takes a list of email strings and returns nothing.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IAddressBookService
    {
        UserAddressBookLink GetLinkById(long id);

        Contact SearchContact(ContactDetails request);

        UserAddressBookLink SaveLink(UserAddressBookLink item, User currentUser);

        List<UserAddressBook> GetUserAddressBooks(User user);

        bool Delete(long id, User currentUser);

        bool MoveLink(long id, long linkId, User currentUser);

        bool DeleteLink(long id, User currentUser);

        UserAddressBook Save(UserAddressBook addressBook, User currentUser);

        /// <summary>
        /// Overload of SaveLink above. It takes plain email strings instead of a
        /// UserAddressBookLink and returns nothing.
        /// </summary>
        void SaveLink(List<string> linkEmails, User currentUser);

        List<UserAddressBookLink> GetLinks(AddressBookRequestData request);

        long EnsureContact(Contact query, User user);
    }
}
