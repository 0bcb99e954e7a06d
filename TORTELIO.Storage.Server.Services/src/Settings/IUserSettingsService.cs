using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Settings
{
    /// <summary>
    /// Settings of a user on one device.
    /// </summary>
    public interface IUserSettingsService
    {
        UserSettingContainer Get(User user, Device device);

        void Save(User user, Device device, UserSettingContainer settings);
    }
}
