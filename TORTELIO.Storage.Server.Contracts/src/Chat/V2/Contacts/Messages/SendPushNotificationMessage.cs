/*
 * Wraps a ChatPushNotification so it can be sent as a message.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Push;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class SendPushNotificationMessage
    {
        public ChatPushNotification Message { get; set; }
    }
}
