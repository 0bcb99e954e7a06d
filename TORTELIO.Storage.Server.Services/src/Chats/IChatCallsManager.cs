/*
 * Declares call handling per group and call uid: starting with a participant list and call type,
 * stopping, and removing listed members or the calling user. It also covers incoming rooms for a
 * user, every room, and paged rooms and history.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Calls;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IChatCallsManager
    {
        void StartCall(User contextUser, string groupUid, string callUid,
            List<string> participantList, CallType callType);

        void StopCall(User contextUser, string groupUid, string callUid);

        void RemoveUsersFromCallRoom(User contextUser, string groupUid, string callUid, List<string> membersToRemove);

        void RemoveUserFromCall(User contextUser, string groupUid, string callUid);

        List<CallRoom> GetIncoming(User user);

        /// <summary>
        /// Takes pageSize before offset.
        /// </summary>
        EnumerablePaging<CallInfo> GetRooms(User user, int pageSize, int offset);

        /// <summary>
        /// Takes offset before pageSize, the reverse of GetRooms, so callers must not swap the two
        /// ints.
        /// </summary>
        EnumerablePaging<CallInfo> GetCallHistory(User user, List<string> userJids, int offset, int pageSize);

        List<CallRoom> GetAllRooms();
    }
}
