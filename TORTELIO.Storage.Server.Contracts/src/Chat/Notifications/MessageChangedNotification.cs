/*
 * MessageChanged notification pairing a TextMessage with an ActionType. Its tag comes from the
 * type, not from a settable field.
 */
using System.Runtime.Serialization;

using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MessageChangedNotification : Notification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MessageChanged;

        [DataMember]
        public TextMessage Message { get; set; }

        [DataMember]
        public ActionType Action { get; set; }
    }
}
