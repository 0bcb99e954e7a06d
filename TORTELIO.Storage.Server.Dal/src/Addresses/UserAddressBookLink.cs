/*
 * Defines a contact entry inside an address book and a container with separate work and mobile
 * phone lists. UserAddressBookLink ties a contact id to an address book id. It also carries its
 * own copies of name, job, contact and address fields, so the entry can be shown without loading
 * the contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookLinkContactContainer
    {
        public List<string> WorkPhone { get; set; }

        public List<string> MobilePhone { get; set; }
    }

    public sealed class UserAddressBookLink
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string Surname { get; set; }

        public long AddressBookId { get; set; }

        public long ContactId { get; set; }

        public bool IsFavorite { get; set; }

        public bool IsPersonal { get; set; }

        public ContactDetails Contact { get; set; }

        public string Position { get; set; }

        public string Address { get; set; }

        public string About { get; set; }
 
        public string Department { get; set; }

        public string Company { get; set; }

        public string Email { get; set; }

        public string PhoneNumbers { get; set; }

        public string LocalPhone { get; set; }

        public DateTime? BirthDate { get; set; }

        public long OwnerId { get; set; }

        /// <summary>
        /// Builds a display name from the name parts, in the order Surname, FirstName, MiddleName,
        /// joined by single spaces. Null or empty parts are skipped, so Surname "A", FirstName "B"
        /// and an empty MiddleName give "A B".
        /// </summary>
        public string GetFullName()
        {
            var nameList = new List<string>();
            if (!string.IsNullOrEmpty(Surname))
            {
                nameList.Add(Surname);
            }

            if (!string.IsNullOrEmpty(FirstName))
            {
                nameList.Add(FirstName);
            }

            if (!string.IsNullOrEmpty(MiddleName))
            {
                nameList.Add(MiddleName);
            }

            // If all three parts are null or empty, Email is returned instead, and that value can
            // itself be null.
            return nameList.Any() ? string.Join(" ", nameList) : Email;
        }
    }
}
