/*
 * Describes a user profile update as a profile data type tag plus one data object holding status,
 * credentials, common details, customer, positions, roles, LDAP identifier, connections, linked
 * emails, quota, storage usage, avatar and timezone. Connections and linked emails reuse the
 * UserInfo models by full name.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Common;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserProfile
{
    public class UpdateUserProfileData
    {
        public UserProfileDataType Type { get; set; }
        public UserProfileData Data { get; set; }
    }

    public class UserProfileData
    {
        public long Id { get; set; }

        public UserStatus Status { get; set; }
        public UserProfileCredentials Credentials { get; set; }
        public UserProfileCommon Common { get; set; }
        public CatalogValue Customer { get; set; }
        public List<UserProfilePosition> Positions { get; set; }
        public List<CatalogValue> Roles { get; set; }
        public string LdapIdentifier { get; set; }
        /// <summary>
        /// Full names pick the UserInfo models without importing that namespace.
        /// </summary>
        public List<Api.Host.Models.V2.UserInfo.ConnectionModel> Connections { get; set; }
        public List<Api.Host.Models.V2.UserInfo.UserEmailShortInfo> LinkedEmail { get; set; }
        public CatalogValue Quota { get; set; }
        public DataStorageData StorageData { get; set; }
        public string Avatar { get; set; }
        public UserTimezone TimeZone { get; set; }
        /// <summary>
        /// AvatarId is nullable alongside the Avatar string, so either can be set without the
        /// other.
        /// </summary>
        public long? AvatarId { get; set; }
    }

    public class DataStorageData
    {
        /// <summary>
        /// Percentage is a separate int, and this class does not compute it from QuotaSize and
        /// UsingQuotaSize.
        /// </summary>
        public int Percentage { get; set; }
        public long QuotaSize { get; set; }
        public long UsingQuotaSize { get; set; }
    }

    public class UserProfileCredentials
    {
        public string Login { get; set; }
        public string Email { get; set; }
        public string AdditionalEmail { get; set; }
        public string PasswordResetUrl { get; set; }
        public bool IsConfirmed { get; set; }
    }

    public class UserProfileCommon
    {
        public string FirstName { get; set; }

        public string SurName { get; set; }

        public string MiddleName { get; set; }

        /// <summary>
        /// Gender is an enum type here, unlike the int Gender in the UserInfo models.
        /// </summary>
        public Gender Gender { get; set; }

        public DateTime? BirthDate { get; set; }

        public string Address { get; set; }

        public string Phone { get; set; }

        public string AdditionalPhone { get; set; }
        public DateTime? LastEntryDate { get; set; }
        /// <summary>
        /// DateOfCreate is non-nullable, unlike BirthDate and LastEntryDate, so it always holds a
        /// value, at least the DateTime default.
        /// </summary>
        public DateTime DateOfCreate { get; set; }
    }

    public class UserProfilePosition
    {
        public CatalogValue Position { get; set; }
        public CatalogValue Director { get; set; }
    }
}
