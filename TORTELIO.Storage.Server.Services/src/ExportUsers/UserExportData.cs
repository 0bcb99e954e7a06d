/*
 * User record for export, built from an export database row by MapUser, with further slots for the
 * domain User, Role, tenant and root directories. MapUser copies the text fields, birth and
 * creation dates and the password hash, and translates the source sex value into Gender.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public sealed class UserExportData
    {
        /// <summary>
        /// Public field keyed by DirectoryType; MapUser leaves it null.
        /// </summary>
        public Dictionary<DirectoryType, DocumentDirectory> RootDictionary;

        public string PasswordHash { get; set; }

        /// <summary>
        /// MapUser fills PasswordHash but never Password; the two are separate properties.
        /// </summary>
        public string Password { get; set; }

        public string ExternalId { get; set; }

        public string Firstname { get; set; }

        public string Lastname { get; set; }

        public string Email { get; set; }

        public string Login { get; set; }

        public string Phone { get; set; }

        public string RoleName { get; set; }

        public string Position { get; set; }

        public string Location { get; set; }

        public string Contacts { get; set; }

        public Gender Gender { get; set; }

        public User User { get; set; }

        public Role Role { get; set; }

        public DateTime? BirthDate { get; set; }

        public DateTime? CreatedOn { get; set; }

        public int Tenant { get; set; }

        /// <summary>
        /// RoleName, Role, User, Tenant and RootDictionary are not set here and keep their defaults
        /// of null, or zero for Tenant.
        /// </summary>
        public static UserExportData MapUser(ExportUserInfo user)
        {
            var mapped = new UserExportData
            {
                ExternalId = user.ExternalId,
                Firstname = user.FirstName,
                Lastname = user.LastName,
                Email = user.Email,
                Login = user.Login,
                Phone = user.Phone,
                PasswordHash = user.PasswordHash,
                Position = user.Position,
                Location = user.Location,
                Contacts = user.Contacts,
                BirthDate = user.BirthDate,

                CreatedOn = user.CreatedOn
            };

            // Only Male and Female are mapped; any other SexExport value leaves Gender at the
            // enum's default value of zero.
            switch (user.Sex)
            {
                case SexExport.Male:

                    mapped.Gender = Gender.Male;
                    break;
                case SexExport.Female:

                    mapped.Gender = Gender.Female;
                    break;
            }

            return mapped;
        }
    }
}
