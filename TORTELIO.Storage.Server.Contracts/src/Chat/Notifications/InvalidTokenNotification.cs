/*
 * Notification with no payload of its own beyond the TokenInvalid tag, which is fixed by the type.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class InvalidTokenNotification : Notification
    {
        public override NotificationType NotificationType => NotificationType.TokenInvalid;
    }
}
