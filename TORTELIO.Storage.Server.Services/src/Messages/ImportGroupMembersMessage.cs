/*
 * Carries the role data and the directory settings for a group member import; the settings use the
 * same LdapSettingsModel type as the customer settings.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class ImportGroupMembersMessage
    {
        /// <summary>
        /// Роль для участников, которые не администраторы
        /// </summary>
        public AdminAddRoleToUser Role { get; set; }

        public LdapSettingsModel Settings { get; set; }
    }
}
