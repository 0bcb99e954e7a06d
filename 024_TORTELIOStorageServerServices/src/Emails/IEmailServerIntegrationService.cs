using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailServerIntegrationService
    {
        /// <summary>
        /// All calls take the user's mailbox record so the implementation can pick its mail server.
        /// </summary>
        bool AddEmail(string email, string password, UserEmail user);

        bool RemoveEmail(string email, UserEmail user);

        bool ChangePassword(string email, string password, UserEmail user);

        bool ChangeEmail(string email, string newEmail, UserEmail user);

        bool CreateAlias(string alias, string email, UserEmail user);

        bool ChangeAlias(string alias, string newAlias, UserEmail user);

        bool DeleteAlias(string alias, UserEmail user);

        bool IsSshIntegrationSetup(UserEmail user);

        bool IsSshIntegrationSetup(EmailServer server);

        IEnumerable<string> CreateDomain(string domain, UserEmail user);

        bool DeleteDomain(string domain, UserEmail user);

        /// <summary>
        /// Returns true when the records were found; records holds them.
        /// </summary>
        bool TryGetMXRecords(string domain, UserEmail user, out List<string> records);

        EmailExistsStatus CheckEmailExists(UserEmail user);
    }
}
