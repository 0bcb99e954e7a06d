/*
 * Invite email; reuses every SendEmailMessage field and its IsValid check unchanged.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class SendInviteEmailMessage : SendEmailMessage
    {
    }
}
