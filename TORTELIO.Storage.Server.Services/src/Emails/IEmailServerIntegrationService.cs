/*
 * Declares mailbox operations against an EmailServer: adding a mailbox, changing its password,
 * checking SSH integration setup, and checking whether an email exists.
 */
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailServerIntegrationService
    {
        bool AddEmail(string email, string password, UserEmail user);

        bool ChangePassword(string email, string password, UserEmail user);

        bool IsSshIntegrationSetup(EmailServer server);

        EmailExistsStatus CheckEmailExists(UserEmail user);
    }
}
