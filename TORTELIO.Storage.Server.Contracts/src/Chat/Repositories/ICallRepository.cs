/*
 * Call tracking store. Start records a ChatCallInfo, Stop takes a user id and a group uid, and the
 * queries list incoming calls, all calls grouped by string key, and idle calls relative to a given
 * date.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface ICallRepository
    {
        void Start (ChatCallInfo call);

        void Stop (long userId, string groupUid);

        List<ChatCallInfo> GetIncoming (long userId);

        Dictionary<string, List<ChatCallInfo>> GetAllCalls ();

        List<ChatCallInfo> GetIdleCalls (DateTime redDate);
    }
}
