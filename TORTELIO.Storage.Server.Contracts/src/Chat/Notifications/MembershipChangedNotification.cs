/*
 * MembershipChanged notification that names a group by id and carries an array of ChatUser records
 * and the ActionType applied. Its fields mirror the group id, users and action of
 * MembershipChangeCommandRequest.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MembershipChangedNotification : Notification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MembershipChanged;

        [DataMember]
        public long GroupId { get; set; }

        [DataMember]
        public ChatUser [] Users { get; set; }

        [DataMember]
        public ActionType Action { get; set; }
    }
}
