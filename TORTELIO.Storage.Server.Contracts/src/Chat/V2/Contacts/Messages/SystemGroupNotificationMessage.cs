/*
 * Describes a system event in a group room: who acted, which users were affected, the room uid,
 * its previous title and the event type.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class SystemGroupNotificationMessage
    {
        public long PerformedActionUserId { get; set; }
        public List<long> AffectedUserIds { get; set; }
        public string RoomUid { get; set; }
        public string roomOldTitle { get; set; }
        public SystemGroupNotificationType NotificationType { get; set; }
    }
}
