/*
 * Declares getting and saving a UserSetting, keyed by a long user id.
 */
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Server.Dal.Settings
{
    public interface IUserSettingsRepository
    {
        UserSetting Get(long userId);

        UserSetting Save(UserSetting settings);
    }
}
