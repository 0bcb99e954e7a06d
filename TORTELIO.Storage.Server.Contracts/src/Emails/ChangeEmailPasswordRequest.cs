/*
 * Names an email account by id together with its current and new password strings.
 */
namespace TORTELIO.Storage.Server.Contracts.Emails
{
    public sealed class ChangeEmailPasswordRequest
    {
        public long EmailId { get; set; }

        public string Password { get; set; }

        public string NewPassword { get; set; }
    }
}
