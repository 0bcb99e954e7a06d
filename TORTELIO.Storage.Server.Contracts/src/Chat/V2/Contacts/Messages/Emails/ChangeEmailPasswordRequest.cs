/*
 * Asks to change the password of one email account, giving the current and the new password.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public sealed class ChangeEmailPasswordRequest
    {
        public long EmailId { get; set; }


        public string Password { get; set; }


        public string NewPassword { get; set; }
    }
}
