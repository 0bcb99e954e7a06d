/*
 * Contract for saving a user's email settings and reading them back by user.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IUserEmailSettingsRepository
    {
        UserEmailSettings Save(UserEmailSettings item);

        UserEmailSettings GetByUser(long userId);
    }
}
