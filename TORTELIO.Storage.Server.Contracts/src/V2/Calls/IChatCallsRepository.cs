/*
 * Contract for recording chat calls as they start and end, and for reading them back by group uid,
 * or in pages by user or by participants.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    public interface IChatCallsRepository
    {
        void StartCall(CallEntity call);

        void EndCall(CallEntity call);

        void EndCall(string chatCallId);

        List<CallEntity> GetCallsByGroupUid(string groupUid);

        EnumerablePaging<CallEntity> GetCallsByUserId(GetUserCallsRequest request);

        EnumerablePaging<CallEntity> GetCallsByParticipants(GetCallsByParticipantsRequest request);
    }
}
