/*
 * Plain data shapes for a user export. ExportUser nests an ExportCustomer, a list of ExportRole,
 * an ExportManager and an ExportCustomerCs2019 block; each role can nest its own customer, and
 * each customer its own Cs2019 block, so one user's tree can hold several customer objects. No
 * type here has behaviour.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Export
{
    public sealed class ExportUser
    {
        public long Id { get; set; }
        public string Login { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Address { get; set; }
        public string PhoneNumber { get; set; }
        public string AdditionalNumber { get; set; }
        public bool IsConfirmed { get; set; }
        public DateTime? BirthDate { get; set; }
        public Gender Gender { get; set; }
        public DateTime DateOfCreate { get; set; }
        public UserStatus Status { get; set; }
        public ExportCustomer Customer { get; set; }
        public List<ExportRole> Roles { get; set; }
        public string ExternalId { get; set; }
        public string AvatarBase64 { get; set; }
        public ExportManager Manager { get; set; }
        public string SipNumber { get; set; }
        public ExportCustomerCs2019 Cs2019 { get; set; }
    }

    public sealed class ExportRole
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? ParentId { get; set; }
        public long? OwnerId { get; set; }
        public RoleType Type { get; set; }
        public ExportCustomer Customer { get; set; }
    }

    public sealed class ExportCustomer
    {
        /// <summary>
        /// Customer ids are int here, while user and role ids are long.
        /// </summary>
        public int Id { get; set; }
        public CustomerStatus Status { get; set; }
        public string Title { get; set; }
        public string Company { get; set; }
        public int? ParentId { get; set; }
        public ExportCustomerCs2019 Cs2019 { get; set; }
    }

    public sealed class ExportCustomerCs2019
    {
        public int TenantId { get; set; }
        public string UserId { get; set; }
    }

    public sealed class ExportManager
    {
        /// <summary>
        /// ManagerId is nullable, so a user with no manager can still carry a Position.
        /// </summary>
        public long? ManagerId { get; set; }
        public string Position { get; set; }
    }
}
