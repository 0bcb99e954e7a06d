/*
 * Holds one address book record: its id, display name, color, the owning user's id and the book
 * type.
 */
using System;
namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBook
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public long OwnerId { get; set; }

        public UserAddressBookType Type { get; set; }
    }
}
