/*
 * Push payload for a call: room and call uids, call type, initiator jid, the participant jid list
 * and a single receiver jid.
 */
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class CallPushNotificationMessage
    {
        public string RoomUid { get; set; }
        public string CallUid { get; set; }
        public CallChatTypes CallType { get; set; }
        public string InitiatorJid { get; set; }
        public List<string> Participants { get; set; }
        public string ReceiverJid { get; set; }
    }
}
