/*
 * Loads and stores a user's settings, keeping the device-specific part in a separate store. Get
 * reads the user's JSON, overwrites its ids from the User and attaches the device's settings. Save
 * does the reverse: it splits DeviceSettings off before serializing the user part, and writes the
 * device part only when a device is given.
 */
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Settings
{
    /// <summary>
    /// A user's settings are JSON in "UserSettings"; the notifications of the device he works from
    /// are JSON in "DeviceSettings".
    /// </summary>
    public class UserSettingsService : IUserSettingsService
    {
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly IDeviceSettingsRepository _deviceSettingsRepository;

        public UserSettingsService(IUserSettingsRepository userSettingsRepository, IDeviceSettingsRepository deviceSettingsRepository)
        {
            _userSettingsRepository = userSettingsRepository;
            _deviceSettingsRepository = deviceSettingsRepository;
        }

        public UserSettingContainer Get(User user, Device device)
        {
            // A user with no stored record, or with empty Json, gets a fresh container. UserId and
            // CustomerId always come from the User, never from the stored JSON.
            var settings = Read<UserSettingContainer>(_userSettingsRepository.Get(user.Id)?.Json) ?? new UserSettingContainer();
            settings.UserId = user.Id;
            settings.CustomerId = user.CustomerId;
            // DeviceSettings is never null on return: a null device or a device without a record
            // gives an empty DeviceSettingData.
            settings.DeviceSettings = (device == null ? null : Read<DeviceSettingData>(_deviceSettingsRepository.Get(device.Id)?.Json))
                                      ?? new DeviceSettingData();
            return settings;
        }

        public void Save(User user, Device device, UserSettingContainer settings)
        {
            var deviceSettings = settings.DeviceSettings;
            // Cleared so that the device part is not written into the user's JSON, then restored
            // so the caller's object ends up as it was.
            settings.DeviceSettings = null;
            _userSettingsRepository.Save(new UserSetting { UserId = user.Id, Json = JsonConvert.SerializeObject(settings) });
            settings.DeviceSettings = deviceSettings;

            // Without a device the device part is not saved, while the user part above is saved in
            // every case.
            if (device != null && deviceSettings != null)
                _deviceSettingsRepository.Save(new DeviceSetting { DeviceId = device.Id, UserId = user.Id, Json = JsonConvert.SerializeObject(deviceSettings) });
        }

        /// <summary>
        /// Returns null for null or empty text, so that callers can fall back with ??.
        /// </summary>
        private static T Read<T>(string json) where T : class
        {
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
