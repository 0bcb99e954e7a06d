/*
 * Declares getting and saving a DeviceSetting, keyed by a long device id.
 */
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Server.Dal.Settings
{
    public interface IDeviceSettingsRepository
    {
        DeviceSetting Get(long deviceId);

        DeviceSetting Save(DeviceSetting settings);
    }
}
