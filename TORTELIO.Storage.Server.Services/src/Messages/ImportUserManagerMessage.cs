/*
 * Carries directory settings, a ManagerDn string and a customer id; UserManagerContainer wraps a
 * single Dn string.
 */
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class ImportUserManagerMessage
    {
        public LdapSettingsModel Settings { get; set; }
        public string ManagerDn { get; set; }
        public int CustomerId { get; set; }
    }

    public sealed class UserManagerContainer
    {
        public string Dn { get; set; }
    }
}
