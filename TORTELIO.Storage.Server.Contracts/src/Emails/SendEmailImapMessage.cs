/*
 * Bundles a user, an email message and a user task into one IMAP send message.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class SendEmailImapMessage
    {
        public User User { get; set; }

        public EmailMessage Message { get; set; }

        public UserTask Task { get; set; }
    }
}
