/*
 * Defines three user shapes for the chat service. ChatUserData is a flat record with password
 * hashes, license count, system version and state, and ChatUserShort is a richer profile with
 * roles, group, interests, city, customer and storage quota. NotApproved pairs a type string with
 * a value. Type fields are raw ints in both user shapes, while state uses UserStatus.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public sealed class ChatUserData
    {
        public long Id { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public string Company { get; set; }

        public string Department { get; set; }

        public string Position { get; set; }

        /// <summary>
        /// Both hash strings are only stored here; nothing in this type computes or checks them.
        /// </summary>
        public string PrivatePasswordHash { get; set; }

        public string UserPasswordHash { get; set; }

        public string Email { get; set; }

        public string PhoneNumbers { get; set; }

        public int Type { get; set; }

        public int LicenseCount { get; set; }

        public long SystemVersion { get; set; }

        public UserStatus UserState { get; set; }

        public string Jid { get; set; }

        public string About { get; set; }

        public DateTime? BirthDate { get; set; }

        /// <summary>
        /// ChatContactId is a plain long, unlike the nullable ChatUserShort.ContactId, so this
        /// record always has some value, 0 when never set.
        /// </summary>
        public long ChatContactId { get; set; }

        public DateTime Modified { get; set; }

        public AccessTypes? AccessType { get; set; }
    }

    public sealed class ChatUserShort
    {
        public long Id { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// Department is a GroupEntity, the same type as Group below, not a plain string as in
        /// ChatUserData.
        /// </summary>
        public TORTELIO.Storage.Server.Contracts.Entities.GroupEntity Department { get; set; }

        public string Position { get; set; }

        public string Jid { get; set; }

        public DateTime? BirthDate { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// MobilePhone and WorkPhone are sequences, while PhoneNumber holds a single string.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> MobilePhone { get; set; }

        public System.Collections.Generic.IEnumerable<string> WorkPhone { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Typed as a sequence of object rather than of the NotApproved class below, so any item
        /// type can be placed in it.
        /// </summary>
        public System.Collections.Generic.IEnumerable<object> NotApproved { get; set; }

        public string About { get; set; }

        public DateTime Modified { get; set; }

        public long? ContactId { get; set; }

        public int Type { get; set; }

        public UserStatus Status { get; set; }

        public System.Collections.Generic.List<Role> Roles { get; set; }

        public TORTELIO.Storage.Server.Contracts.Entities.GroupEntity Group { get; set; }

        public string Avatar { get; set; }

        public System.Collections.Generic.List<UserInterest> Interests { get; set; }

        public UserCity City { get; set; }

        public Customer Customer { get; set; }

        /// <summary>
        /// Reuses StorageQuotaModel from the V2 service messages.
        /// </summary>
        public StorageQuotaModel DataStorageQuota { get; set; }

        public string Profile { get; set; }

        public bool HasAvatar { get; set; }
    }

    public sealed class NotApproved
    {
        public string Type { get; set; }

        public string Value { get; set; }
    }
}
