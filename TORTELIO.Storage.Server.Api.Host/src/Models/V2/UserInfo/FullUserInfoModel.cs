/*
 * Assembles a full user profile from general and additional information, linked mailboxes, active
 * connections and storage quota, alongside obsolete status, note, subscriptions, groups and
 * company fields. Supporting models group company details, connections, notification switches and
 * simple id and name items. The CatalogValue alias binds the name to the profiles service type
 * rather than the contracts entity, which is also imported, so Roles and Customer here use the
 * profiles type.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Impl.Profiles;
using CatalogValue = TORTELIO.Storage.Server.Services.Impl.Profiles.CatalogValue;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserInfo
{
    public class CompanyInfoModel
    {
        public string Name { get; set; }
        public long? DepartmentId { get; set; }
        public string Position { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Supervisor and office address are id and name pairs, while Address above is free text.
        /// </summary>
        public ItemModel Supervisor { get; set; }
        public ItemModel OfficeAddress { get; set; }
    }

    public class ConnectionModel
    {
        public long Id { get; set; }
        public string SystemName { get; set; }
        public string Ip { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// IsOwner is nullable, so a connection can leave ownership unset.
        /// </summary>
        public bool? IsOwner { get; set; }
    }

    public class FullUserInfoModel
    {
        public long UserId { get; set; }
        /// <summary>
        /// AvatarId is nullable, while the general information also carries an Avatar string.
        /// </summary>
        public long? AvatarId { get; set; }
        public string Password { get; set; }
        public List<UserEmailShortInfo> LinkedEmails { get; set; }

        [Obsolete("Old")]
        public int Status { get; set; }

        public UserGeneralInformationModel GeneralInformation { get; set; }
        public UserAdditionalInfoModel AdditionalInformation { get; set; }

        [Obsolete("Old")]
        public NoteModel Note { get; set; }

        [Obsolete("Old")]
        public NotificationSettingModel Subscriptions { get; set; }

        [Obsolete("Old")]
        public List<ItemModel> Groups { get; set; }

        public List<ConnectionModel> ActiveConnections { get; set; }
        public StorageQuotaModel DataStorageQuota { get; set; }

        [Obsolete("Old")]
        public CompanyInfoModel Company { get; set; }
    }

    public class UserEmailShortInfo
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public bool IsIntegrated { get; set; }
        /// <summary>
        /// Each linked email records its own owner user id as well as an email server value.
        /// </summary>
        public long UserId { get; set; }
        public EmailServer EmailServer { get; set; }
    }

    public class ItemModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class NoteModel
    {
        public string Note { get; set; }
    }

    /// <summary>
    /// Four boolean switches, each false when not set.
    /// </summary>
    public class NotificationSettingModel
    {
        public bool OwnerOrAdminPortalNotification { get; set; }
        public bool AccessDocumentNotification { get; set; }
        public bool AccessFolderNotification { get; set; }
        public bool DocumentMensionNotification { get; set; }
    }

    public class NotificationsModel
    {
        public long UserId { get; set; }
        public NotificationSettingModel Notification { get; set; }
    }

    public class UserAdditionalInfoModel
    {
        public string PhoneNumber { get; set; }
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// Gender is a plain int here, so a value that is not set reads as 0.
        /// </summary>
        public int Gender { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public DateTime? DateOfCreate { get; set; }
        public DateTime? LastVisit { get; set; }
        public string InternetAddress { get; set; }
        public ItemModel FullAddress { get; set; }
    }

    public class UserGeneralInformationModel
    {
        public string Avatar { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string MiddleName { get; set; }
        public string Email { get; set; }
        public bool IsConfirmed { get; set; }
        public string Login { get; set; }

        [Obsolete("Old")]
        public UserKind UserKind { get; set; }
        /// <summary>
        /// UserType is written with its path from the Contracts namespace, so it names the chat V2
        /// users type.
        /// </summary>
        public Contracts.Chat.V2.Users.UserType UserType { get; set; }
        public string MobilePhone { get; set; }

        public List<PositionInfoModel> Positions { get; set; }

        public List<CatalogValue> Roles { get; set; }
        /// <summary>
        /// Status here is the UserStatus enum, separate from the obsolete int Status on the outer
        /// model.
        /// </summary>
        public UserStatus Status { get; set; }
        public string InternetAddress { get; set; }
        public CatalogValue Customer { get; set; }
        public string ResetPasswordUrl { get; set; }
        public string LdapIdentifier { get; set; }
    }
}
