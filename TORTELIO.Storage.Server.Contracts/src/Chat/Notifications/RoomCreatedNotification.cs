/*
 * Same shape as MessageSentNotification but tagged RoomCreatedResult; all of its fields come from
 * BaseItemCreatedNotification.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class RoomCreatedNotification : BaseItemCreatedNotification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.RoomCreatedResult;
    }
}
