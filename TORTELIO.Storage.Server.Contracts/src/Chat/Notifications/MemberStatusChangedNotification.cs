/*
 * Notification tagged StatusChanged by its type, carrying one ChatUser as Member.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MemberStatusChangedNotification : Notification
    {
        public override NotificationType NotificationType => NotificationType.StatusChanged;

        [DataMember]
        public ChatUser Member { get; set; }
    }
}
