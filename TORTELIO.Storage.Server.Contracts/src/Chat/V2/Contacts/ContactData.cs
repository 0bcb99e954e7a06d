/*
 * Full contact record used by the contact features, with ContactPhoneEntity holding typed phone
 * rows. It implements IHideContact through three masking methods that null out personal fields in
 * place and set HiddenProfile. They differ only in which organisational fields they keep. Masking
 * is one-way, since nothing restores cleared values, so callers must hide a copy if they still
 * need the original.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ContactData : IHideContact
    {
        public long Id { get; set; }
        public bool HiddenProfile { get; set; }
        public int State { get; set; }
        public string Jid { get; set; }
        public long? UserId { get; set; }
        public UserType Type { get; set; } // Используем свойство Type для определения, кто это - контакт, спец контакт, бот...
        public int OriginalType { get; set; }
        public string FullName { get; set; }
        public string Position { get; set; }
        public string Department { get; set; }
        public string Company { get; set; }
        public string Address { get; set; }
        public string PhoneNumber { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public DateTime? BirthDate { get; set; }
        public long ImageId { get; set; }
        public string Notes { get; set; }
        public string Login { get; set; }
        public string Comment { get; set; }
        public DateTime? ArchivedDate { get; set; }

        public IEnumerable<string> Emails { get; set; }
        public IEnumerable<string> PhoneNumbers { get; set; }
        /// <summary>
        /// A second phone collection holding typed phone rows. Every Hide method clears it along
        /// with the string lists.
        /// </summary>
        public List<ContactPhoneEntity> PhoneNumbers2 { get; set; }
        public string ExternalId { get; set; }
        public string JsonHash { get; set; }
        public string Json { get; set; }
        public long? ImportedByUserId { get; set; }
        public string ImageBase64 { get; set; }
        public AccessTypes AccessType { get; set; }

        /// <summary>
        /// Strictest mask: clears company, department, position, address, every email and phone
        /// field, fax and birth date, then marks the profile hidden. FullName, Login, Jid and the
        /// image stay visible.
        /// </summary>
        public void Hide()
        {
            Company = null;
            Department = null;
            Position = null;
            Address = null;
            Email = null;
            Emails = null;
            Fax = null;
            PhoneNumber = null;
            PhoneNumbers = null;
            PhoneNumbers2 = null;
            BirthDate = null;
            HiddenProfile = true;
        }

        /// <summary>
        /// Keeps Company, Department and Position, but clears address, every contact channel and
        /// birth date.
        /// </summary>
        public void HideCompany()
        {
            Address = null;
            Email = null;
            Emails = null;
            Fax = null;
            PhoneNumber = null;
            PhoneNumbers = null;
            PhoneNumbers2 = null;
            BirthDate = null;
            HiddenProfile = true;
        }

        /// <summary>
        /// Keeps Company and Department, and clears Position along with address, every contact
        /// channel and birth date.
        /// </summary>
        public void HideFriendsOf()
        {
            Position = null;
            Address = null;
            Email = null;
            Emails = null;
            Fax = null;
            PhoneNumber = null;
            PhoneNumbers = null;
            PhoneNumbers2 = null;
            BirthDate = null;
            HiddenProfile = true;
        }
    }

    /// <summary>
    /// One phone number of a contact, linked by ChatContactId and tagged with a phone type.
    /// </summary>
    public class ContactPhoneEntity
    {
        public long Id { get; set; }

        public long ChatContactId { get; set; }

        public string PhoneNumber { get; set; }

        public ContactPhoneTypeEnum PhoneType { get; set; }
    }
}
