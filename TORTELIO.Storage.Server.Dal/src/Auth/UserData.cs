/*
 * Flat row of user and contact columns, read in one go and turned into a User with an optional
 * Contact by MapToUser.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public sealed class UserData
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        /// <summary>
        /// When this is null, MapToUser builds no Contact and ignores every contact-only column
        /// below.
        /// </summary>
        public long? ContactId { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// May be null; MapToUser then uses Login as the contact's login.
        /// </summary>
        public string ContactLogin { get; set; }

        public string PasswordHash { get; set; }

        /// <summary>
        /// If empty and a contact exists, MapToUser replaces it with the contact's built full name.
        /// </summary>
        public string Name { get; set; }

        public string FirstName { get; set; }

        public string Surname { get; set; }

        public string MiddleName { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Stored as an int and cast to UserType during mapping.
        /// </summary>
        public int Type { get; set; }

        public string Jid { get; set; }

        public string Json { get; set; }

        public UserStatus Status { get; set; }

        /// <summary>
        /// ContactType and ContactState are ints, cast to UserType and ContactState during mapping.
        /// </summary>
        public int ContactType { get; set; }

        public string FullName { get; set; }

        public DateTime? BirthDate { get; set; }

        public long? ImageId { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// MapToUser does not copy this field.
        /// </summary>
        public DateTime? ArchivedDate { get; set; }

        public int ContactState { get; set; }

        public string ExternalId { get; set; }

        public string PhoneNumber { get; set; }

        public DateTime Timestamp { get; set; }

        public DateTime Modified { get; set; }

        /// <summary>
        /// Gender and Address have internal setters, so only code in this assembly can assign them.
        /// </summary>
        public TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Gender Gender { get; internal set; }

        public string Address { get; internal set; }

        public bool IsConfirmed { get; set; }

        public long? PhotoId { get; set; }

        public string Culture { get; set; }
    }
}
