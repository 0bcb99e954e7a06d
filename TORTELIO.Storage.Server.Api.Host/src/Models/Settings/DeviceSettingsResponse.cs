/*
 * Gathers the settings a device receives in one response: auth and app type, an encryption flag,
 * the user id, tabs, support data, password hashing parameters, push and sound notification kinds,
 * module access and module URLs, a timezone, three untyped link values, an endpoint and an
 * external-link switch.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Models.Settings
{
    public class DeviceSettingsResponse
    {
        public string AuthType { get; set; }
        
        public string AppType { get; set; }
        
        public bool IsCrypt { get; set; }
        
        public long UserId { get; set; }
        
        public List<UsersTabDataModel> Tabs { get; set; }
        
        public SupportData Support { get; set; }
        
        public SecuritySettingDataModel SecuritySetting { get; set; }
        
        public DeviceSettingDataModel DeviceSettings { get; set; }
        
        public ModuleSettingsDataModel ModuleSettings { get; set; }
        
        public UserTimezone Timezone { get; set; }
        
        /// <summary>
        /// DocumentServer, WebSite and ProfileUrl are typed as object, so each is serialized by
        /// whatever runtime type is assigned to it.
        /// </summary>
        public object DocumentServer { get; set; }

        public object WebSite { get; set; }

        public object ProfileUrl { get; set; }

        public string Endpoint { get; set; }

        public ExternalLinkSettingsModel ExternalLinkSettings { get; set; }
    }

    public sealed class ExternalLinkSettingsModel
    {
        public bool IsEnabled { get; set; }
    }

    public sealed class DeviceSettingDataModel
    {
        /// <summary>
        /// Push and sound notifications are kept as two separate lists of the same notification
        /// type.
        /// </summary>
        public List<NotificationType> PushNotifications { get; set; }
        
        public List<NotificationType> SoundNotifications { get; set; }
    }

    public sealed class SecuritySettingDataModel
    {
        /// <summary>
        /// Size and iterations are plain ints that default to 0, and the salt string stays null
        /// when not set.
        /// </summary>
        public int PasswordHashSize { get; set; }
        
        public int PasswordHashIterations { get; set; }
        
        public string PasswordHashSalt { get; set; }
    }

    public sealed class ModuleSettingsDataModel
    {
        public List<string> ModulesAccess { get; set; }
        
        public List<ModuleUrl> ModuleUrls { get; set; }
    }
}
