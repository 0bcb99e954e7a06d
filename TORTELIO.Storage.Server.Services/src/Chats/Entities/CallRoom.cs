using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    /// <summary>
    /// A call in progress in one chat room, kept in memory while it lasts.
    /// </summary>
    public class CallRoom
    {
        public string RoomUid { get; set; }

        public string CallUid { get; set; }

        public CallChatTypes CallType { get; set; }

        /// <summary>
        /// The call type as the initiator asked for it.
        /// </summary>
        public string originalCallType { get; set; }

        public DateTime CreateTime { get; set; }

        public string InitiatorJid { get; set; }

        public long InitiatorId { get; set; }

        public List<CallRoomParticipant> Participants { get; set; }
    }

    public class CallRoomParticipant
    {
        public string UserJid { get; set; }

        public CallRoomParticipantStatus Status { get; set; }

        public DateTime AddedToGroupTime { get; set; }

        /// <summary>
        /// Called but not yet answered.
        /// </summary>
        public bool IsIncoming => Status == CallRoomParticipantStatus.WaitingForInvite || Status == CallRoomParticipantStatus.Invited;

        /// <summary>
        /// In the call, or still able to join it.
        /// </summary>
        public bool IsTheoreticallyActive => Status == CallRoomParticipantStatus.Active || IsIncoming;
    }
}
