/*
 * Holds a contact's full profile with three ways to blank parts of it, each of which sets
 * HiddenProfile. Hide clears the most, HideFriendsOf keeps department and company, and HideCompany
 * also keeps position, role and the about text. Name, JID, address, city, avatar, type, state and
 * access type survive every variant. Equality and hashing use only Id.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
	public sealed class ContactDetails : IHideContact
    {
		public long Id { get; set; }

		public string FullName { get; set; }
		
		public string FirstName { get; set; }
		
		public string MiddleName { get; set; }
		
		public string Surname { get; set; }
		
		public string Position { get; set; }
		
		public string Address { get; set; }
		
		public string Role { get; set; }
		
		public string Department { get; set; }
		
		public string Company { get; set; }
		
		public UserType Type { get; set; }
		
		public int State { get; set; }
		
		public string City { get; set; }
		
		public string ImageBase64 { get; set; }
		
		public IEnumerable<string> MobilePhone { get; set; }
		
		public IEnumerable<string> WorkPhone { get; set; }
		
		public string LocalPhone { get; set; }
		
		public string Email { get; set; }
		
		public string Jid { get; set; }
		
		public long? UserId { get; set; }
		
		public DateTime? BirthDate { get; set; }
		
		public string About { get; set; }
		
		public AccessTypes AccessType { get; set; }
		
		public bool HasAvatar { get; set; }

		public bool HiddenProfile { get; set; }

		/// <summary>
		/// Clears position, role, department, company, email, birth date, about and local phone;
		/// both phone lists become empty lists rather than null, so callers can still enumerate
		/// them without a null check.
		/// </summary>
		public void Hide() {
            var emptyPhones = new List<string>();
            Position = null;
            Role = null;
            Department = null;
            Company = null;
            MobilePhone = emptyPhones;
            WorkPhone = emptyPhones;
            LocalPhone = null;
            Email = null;
            BirthDate = null;
            About = null;
            HiddenProfile = true;
        }

        /// <summary>
        /// Same as Hide except that Department and Company are left as they were.
        /// </summary>
        public void HideFriendsOf() {
            var emptyPhones = new List<string>();
            Position = null;
            Role = null;
            MobilePhone = emptyPhones;
            WorkPhone = emptyPhones;
            LocalPhone = null;
            Email = null;
            BirthDate = null;
            About = null;
            HiddenProfile = true;
        }

        /// <summary>
        /// Clears only the phones, email and birth date, leaving position, role, department,
        /// company and about text visible.
        /// </summary>
        public void HideCompany() {
            var emptyPhones = new List<string>();
            MobilePhone = emptyPhones;
            WorkPhone = emptyPhones;
            LocalPhone = null;
            Email = null;
            BirthDate = null;
            HiddenProfile = true;
        }

        public override bool Equals(object obj)
        {
            if (obj == this) return true;

            if (!(obj is ContactDetails other)) return false;

            return this.Id == other.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }

}
