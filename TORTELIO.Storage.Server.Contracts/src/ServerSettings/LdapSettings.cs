/*
 * LDAP settings for looking up users and, switched on separately by GroupEnabled, groups. Each has
 * its own field mapping.
 */
namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    public sealed class LdapSettingsModel
    {
        public bool Enabled { get; set; }

        public string Server { get; set; }

        /// <summary>
        /// Port and UseSsl are nullable, so "not set" is kept apart from zero or false.
        /// </summary>
        public int? Port {get; set; }

        public string Domain { get; set; }

        public bool? UseSsl { get; set; }

        public string DN { get; set; }

        public string UserFilter { get; set; }

        public string AccountFilter { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public LdapFieldsMapping Mapping { get; set; }

        /// <summary>
        /// Group lookup has its own GroupDn, filter, switch and mapping, separate from the user
        /// settings above.
        /// </summary>
        public string GroupDn { get; set; }

        public string GroupFilter { get; set; }

        public bool GroupEnabled { get; set; }

        public LdapGroupFieldsMapping GroupMapping { get; set; }
    }

    /// <summary>
    /// Mapping strings for a group's Description, Name, Uid and Member.
    /// </summary>
    public sealed class LdapGroupFieldsMapping
    {
        public string Description { get; set; }

        public string Name { get; set; }

        public string Uid { get; set; }

        public string Member { get; set; }
    }
}
