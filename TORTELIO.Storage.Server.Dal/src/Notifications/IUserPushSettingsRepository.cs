/*
 * Contract for reading, updating and removing a user's push settings.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Notifications
{
    public interface IUserPushSettingsRepository
    {
        UserPushSettings Get(long userId);

        void Update(long userId, UserPushSettings pushSettings);

        void Remove(long userId);
    }
}
