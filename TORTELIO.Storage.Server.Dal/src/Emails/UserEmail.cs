/*
 * Pairs a user's mailbox address and password with a nested EmailServer object holding its server
 * settings.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class UserEmail
    {
        public long Id { get; set; }

        public string Email { get; set; }

        public string Password { get; set; }

        public long UserId { get; set; }

        public EmailServer EmailServer { get; set; }
    }
}
