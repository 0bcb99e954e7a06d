/*
 * Message carrying only the id of a newly registered user.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class NewUserRegistrationMessage
    {
        public long UserId { get; set; }
    }
}
