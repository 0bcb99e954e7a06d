/*
 * Gathers server settings into one object: separate IP rules for users and admins, session
 * duration, password entry count, LDAP, SMTP and the password policy.
 */
namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    public sealed class ServerSettingsModel
    {
        public IpSettingsModel UserIp { get; set; }

        public IpSettingsModel AdminIp { get; set; }

        public int SessionDuration { get; set; }

        public PassEnterCountModel PassEnterCount { get; set; }

        public LdapSettingsModel Ldap { get; set; }

        public EmailSettingsModel Smtp { get; set; }

        public PasswordSecurityModel PasswordSecurity { get; set; }
    }
}
