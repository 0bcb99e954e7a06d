/*
 * Adds no fields; everything comes from PushNotificationMessage.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class UpdateLastActivityDateMessage : PushNotificationMessage
    {
    }
}
