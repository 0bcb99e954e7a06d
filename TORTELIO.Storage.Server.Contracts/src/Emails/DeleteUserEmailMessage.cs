/*
 * Carries an email id together with a User object.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class DeleteUserEmailMessage
    {
        public long Id { get; set; }

        public User User { get; set; }
    }
}
