/*
 * Storage contract for chat call actions: save one action, and read a call's actions or member ids
 * by its call id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    public interface IChatCallsHistoryRepository
    {
        void Save(ChatCallActionEntity action);

        List<ChatCallActionEntity> GetCallHistory(string chatCallId);

        List<long> GetCallMembers(string chatCallId);
    }
}
