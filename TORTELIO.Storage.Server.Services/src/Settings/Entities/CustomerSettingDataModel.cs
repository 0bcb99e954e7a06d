/*
 * Settings for one customer: tabs, support contacts, separate IP settings for users and admins,
 * session duration, password entry count, directory connection and field mapping, mail settings,
 * password rules and S3 storage. The types are plain holders with only the language defaults, so
 * numbers start at zero, flags at false and nested models at null.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.FileStorages;

namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    public sealed class CustomerSettingDataModel
    {
        public List<UserTab> Tabs { get; set; }

        public SupportData Support { get; set; }

        /// <summary>
        /// User and admin IP settings are separate objects, so enabling one leaves the other
        /// unchanged.
        /// </summary>
        public IpSettingsModel UserIp { get; set; }
        public IpSettingsModel AdminIp { get; set; }

        /// <summary>
        /// The type carries no unit, and an unset value is zero.
        /// </summary>
        public int SessionDuration { get; set; }

        public PassEnterCountModel PassEnterCount { get; set; }

        public LdapSettingsModel Ldap { get; set; }

        public EmailSettingsModel Smtp { get; set; }

        public PasswordSecurity PasswordSecurity { get; set; }

        public S3SettingsBase S3 { get; set; }
    }

    public class PasswordSecurity
    {
        /// <summary>
        /// MinLength defaults to zero. The first three flags are plain bools, but UseLowLetter and
        /// UseAllowedSpecialCharacters are nullable, so for them an absent value is distinct from
        /// false.
        /// </summary>
        public int MinLength { get; set; }
        public bool UseCapitalLetters { get; set; }
        public bool UseDigital { get; set; }
        public bool UseSpecialCharacters { get; set; }
        public bool? UseLowLetter { get; set; }
        public bool? UseAllowedSpecialCharacters { get; set; }
    }

    public sealed class IpSettingsModel
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Stays null until set; Enabled alone does not create the list.
        /// </summary>
        public List<string> IpAddresses { get; set; }
    }

    public class PassEnterCountModel
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Count defaults to zero when it is not set.
        /// </summary>
        public int Count { get; set; }
    }

    /// <summary>
    /// Directory connection and query settings for a customer. Port and UseSsl are nullable, so an
    /// unset value can be told apart from zero or false, and Mapping and GroupMapping hold one
    /// string per user or group field.
    /// </summary>
    public sealed class LdapSettingsModel
    {
        public bool Enabled { get; set; }
        public string Server { get; set; }
        public string UserFilter { get; set; }
        public string AccountFilter { get; set; }
        public string GroupDn { get; set; }
        public string GroupFilter { get; set; }
        public int? Port { get; set; }
        public string Domain { get; set; }
        public string DN { get; set; }
        public bool? UseSsl { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool GroupEnabled { get; set; }

        public LdapFieldsMappingModel Mapping { get; set; }
        public LdapFieldsMappingGroupModel GroupMapping { get; set; }
    }

    public class EmailSettingsModel
    {
        /// <summary>
        /// Every member marked Obsolete raises a compiler warning where it is used; EmailId is the
        /// only member without the mark, and it is nullable, so it can be left unset.
        /// </summary>
        [System.Obsolete("Не используется")]
        public long UserEmailId { get; set; }

        public long? EmailId { get; set; }

        [System.Obsolete("Не используется")]
        public string Host { get; set; }

        [System.Obsolete("Не используется")]
        public int Port { get; set; }

        [System.Obsolete("Не используется")]
        public string Login { get; set; }

        [System.Obsolete("Не используется")]
        public string Password { get; set; }

        [System.Obsolete("Не используется")]
        public string ViewUserName { get; set; }

        [System.Obsolete("Не используется")]
        public string SenderAddress { get; set; }
    }

    /// <summary>
    /// Every property is a string, including BirthDate, IsDeleted and ChangeDate, so no typed
    /// values are held here.
    /// </summary>
    public class LdapFieldsMappingModel
    {
        public string UId { get; set; }
        public string Login { get; set; }
        public string FirstName { get; set; }
        public string SecondName { get; set; }
        public string Notes { get; set; }
        public string MiddleName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public string BirthDate { get; set; }
        public string PrincipalName { get; set; }
        public string Position { get; set; }
        public string Organization { get; set; }
        public string Department { get; set; }
        public string City { get; set; }
        public string IsDeleted { get; set; }
        public string GroupMember { get; set; }
        public string Image { get; set; }
        public string ChangeDate { get; set; }
        public string TeamNumber { get; set; }

        /// <summary>
        /// Используется при импорте, содержит ссылку на ящик
        /// </summary>
        public string LinkEmail { get; set; }
    }

    /// <summary>
    /// Group counterpart of the user mapping, also all strings, with Member and UserMemberField
    /// kept as separate entries.
    /// </summary>
    public class LdapFieldsMappingGroupModel
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string Uid { get; set; }
        public string Member { get; set; }
        public string UserMemberField { get; set; }
        public string ChangeDate { get; set; }
    }
}
