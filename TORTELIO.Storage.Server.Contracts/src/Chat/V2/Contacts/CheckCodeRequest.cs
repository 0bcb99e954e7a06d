/*
 * Carries a verification code together with the device, credential and profile fields a client
 * sends with it. It has no constructor default, unlike AddUserRequest here, so UserType starts at
 * the enum's zero value. It also has no Obsolete markers, so Position, DepartmentId, SupervisorId
 * and OfficeAddress are ordinary fields.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class CheckCodeRequest
    {
        public int CustomerId { get; set; }
        public string Login { get; set; }
        public string Phone { get; set; }
        public string Code { get; set; }
        public string DeviceId { get; set; }
        public string DeviceDescription { get; set; }
        public string Password { get; set; }
        public string UserPassword { get; set; }
        public string Application { get; set; }
        public string PushToken { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string About { get; set; }
        public string UrlServerName { get; set; }
        public string Position { get; set; }
        public DateTime? BirthDate { get; set; }
        public long? DepartmentId { get; set; }
        public string Profile { get; set; }
        public Gender Gender { get; set; }
        public long? SupervisorId { get; set; }
        public long? FullAddress { get; set; }
        public long? OfficeAddress { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public UserType UserType { get; set; }
    }
}
