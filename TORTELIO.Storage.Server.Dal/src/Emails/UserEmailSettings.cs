/*
 * Holds one user's email settings as a single Json string.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class UserEmailSettings
    {
        public long Id { get; set; }

        public string Json { get; set; }

        public long UserId { get; set; }
    }
}
