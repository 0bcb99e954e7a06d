/*
 * Holds two independent lists of notification types, one for push and one for sound, and either
 * may be null until set.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Notifications;

namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    public sealed class DeviceSettingData
    {
        public List<NotificationType> PushNotifications { get; set; }
        public List<NotificationType> SoundNotifications { get; set; }
    }
}
