/*
 * Holds one user profile row. It covers identity and login, name parts and full name, email, type
 * and status, and contact data. It also carries department, roles, address, creation and last
 * visit dates, and quota name and size with used memory. A confirmation flag and a photo id
 * complete it, and Json keeps extra data as a raw string.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Profile.Entities
{
    public class ProfileUserData
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        public long? ContactId { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public string FirstName { get; set; }

        public string Surname { get; set; }

        public string MiddleName { get; set; }

        public string Email { get; set; }

        public UserType Type { get; set; }

        public string Json { get; set; }

        public UserStatus Status { get; set; }

        public string FullName { get; set; }

        public DateTime? BirthDate { get; set; }

        public string PhoneNumber { get; set; }

        public long DepartmentId { get; set; }

        public string DepartmentName { get; set; }

        public List<Role> Roles { get; set; }

        public long? AddressId { get; set; }

        /// <summary>
        /// Unlike BirthDate, DateOfCreate and LastVisitDate are non-nullable and default to
        /// DateTime.MinValue when unset.
        /// </summary>
        public DateTime DateOfCreate { get; set; }

        public DateTime LastVisitDate { get; set; }

        public string QuotaName { get; set; }

        public long? QuotaSize { get; set; }

        public long? UsedMemory { get; set; }

        public bool IsConfirmed { get; set; }

        public long? PhotoId { get; set; }
    }
}
