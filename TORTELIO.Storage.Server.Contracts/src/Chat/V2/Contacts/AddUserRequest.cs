/*
 * Registration payload for a new user account, sent as one flat object of settable properties. The
 * REQUIRED markers are only comments, and nothing in the class checks them. The constructor
 * presets Type, so a request built without setting it counts as a regular user. Members marked
 * Obsolete still work, but any use of them is flagged at build time.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class AddUserRequest
    {
        public AddUserRequest()
        {
            // Default is UserType.User. Callers creating other kinds of accounts must overwrite
            // Type after construction.
            Type = UserType.User;
        }

        public int CustomerId { get; set; }

        //REQUIRED
        public string Login { get; set; }

        //REQUIRED
        public string Phone { get; set; }

        //REQUIRED
        public string Email { get; set; }

        //REQUIRED
        public string FirstName { get; set; }

        //REQUIRED
        public string MiddleName { get; set; }

        //REQUIRED
        public string Surname { get; set; }

        public string About { get; set; }

        public string ExternalId { get; set; }

        //REQUIRED
        public string Code { get; set; }

        //REQUIRED
        public string DeviceId { get; set; }

        //REQUIRED
        public string DeviceDescription { get; set; }

        //REQUIRED
        public string Password { get; set; }

        //REQUIRED
        public string UserPassword { get; set; }

        //REQUIRED
        public string Application { get; set; }

        //REQUIRED
        public string PushToken { get; set; }

        //REQUIRED
        public string UrlServerName { get; set; }

        public bool IsSkipSendSms { get; set; }

        public bool IgnorePhoneEmail { get; set; }

        /// <summary>
        /// Obsolete, as are DepartmentId, SupervisorId and OfficeAddress below.
        /// </summary>
        [Obsolete("Old")] public string Position { get; set; }

        public DateTime? BirthDate { get; set; }

        [Obsolete("Old")] public long? DepartmentId { get; set; }

        public string Profile { get; set; }

        [Obsolete("Old")] public long? SupervisorId { get; set; }

        public string AdditionalPhoneNumber { get; set; }
        public Gender Gender { get; set; }
        /// <summary>
        /// A nullable long, so it holds a numeric value rather than address text, and null when
        /// unset.
        /// </summary>
        public long? FullAddress { get; set; }

        [Obsolete("Old")] public long? OfficeAddress { get; set; }

        public string PostIndex { get; set; }
        public string Country { get; set; }

        /// <summary>
        /// Используется для восстановления после блокировки IP (если есть в текущем методе)
        /// </summary>
        public string Ip { get; set; }

        public UserType Type { get; set; }
    }
}
