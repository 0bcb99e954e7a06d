/*
 * Flat record that carries a user's account fields together with the fields of an optional linked
 * contact. MapToUser in EntityMappingHelper turns it into a User and, when ContactId is set, an
 * attached Contact.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
    public class UserData
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        /// <summary>
        /// When null, MapToUser builds no Contact, and the contact-only fields below (names, birth
        /// date, image, notes, state, address, confirmation) go unused.
        /// </summary>
        public long? ContactId { get; set; }

        public string Login { get; set; }

        public string PasswordHash { get; set; }

        public string Name { get; set; }

        public string FirstName { get; set; }

        public string Surname { get; set; }

        public string MiddleName { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Kept as a raw int and cast to UserType by MapToUser with no range check, so any value
        /// passes through.
        /// </summary>
        public int Type { get; set; }

        public string Jid { get; set; }

        public string Json { get; set; }

        public UserStatus Status { get; set; }

        /// <summary>
        /// The contact's own type code, cast to UserType for Contact.Type separately from the
        /// user's Type above.
        /// </summary>
        public int ContactType { get; set; }

        public string FullName { get; set; }

        public DateTime? BirthDate { get; set; }

        public long? ImageId { get; set; }

        public string Notes { get; set; }

        public DateTime? ArchivedDate { get; set; }

        /// <summary>
        /// Cast straight to the ContactState enum by MapToUser.
        /// </summary>
        public int ContactState { get; set; }

        public string ExternalId { get; set; }

        public string PhoneNumber { get; set; }

        public long DepartmentId { get; set; }

        public string DepartmentName { get; set; }

        /// <summary>
        /// Becomes User.DateOfCreate in MapToUser.
        /// </summary>
        public DateTime Timestamp { get; set; }

        public Gender Gender { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// If user is confirmed
        /// </summary>
        /// <value><c>true</c> if this instance is confirmed; otherwise, <c>false</c>.</value>
        public bool IsConfirmed { get; internal set; }
    }
}
