/*
 * Maps between call-room records, stored call entities and the two call-kind enums. ToCallEntity
 * builds a new entity from a room with no end time yet. The two switch methods translate call
 * kinds in each direction, and each has its own fallback for values it does not list.
 */
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.V2.Calls;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public static class CallRoomExtensions
    {
        public static CallEntity ToCallEntity (this CallRoom src)
        {
            // The composite id joins the room and call ids with an underscore, so room "r1" and
            // call "c9" give "r1_c9". Ended is left null, so the entity records no end.
            return new CallEntity
            {
                ChatCallId = src.RoomUid + "_" + src.CallUid,
                GroupUid = src.RoomUid,
                CallUid = src.CallUid,
                CallType = src.CallType.ToCallType (),
                Created = src.CreateTime,
                InitiatorId = src.InitiatorId,
                Ended = null
            };
        }

        public static CallChatTypes ToCallChatTypes (this CallType callType)
        {
            switch (callType) {
                case CallType.VideoCall: return CallChatTypes.VideoCall;
                case CallType.AudioCall: return CallChatTypes.Call;
                case CallType.VideoConference: return CallChatTypes.VideoGroupCall;
                case CallType.AudioConference: return CallChatTypes.GroupCall;
                // Any unlisted call type falls back to VideoCall.
                default: return CallChatTypes.VideoCall;
            }
        }

        public static CallType ToCallType (this CallChatTypes src)
        {
            switch (src) {
                case CallChatTypes.VideoCall: return CallType.VideoCall;
                case CallChatTypes.GroupCall: return CallType.AudioConference;
                case CallChatTypes.Call: return CallType.AudioCall;
                case CallChatTypes.VideoGroupCall: return CallType.VideoConference;
                // Unlisted chat types give default(CallType), the enum's zero value, not
                // VideoCall. A round trip through both methods is therefore exact only for the
                // four listed kinds.
                default: return default (CallType);
            }
        }
    }
}
