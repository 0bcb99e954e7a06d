/*
 * Declares one push naming a room jid and a list of user jids.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IChatPushManager
    {
        void PushGroupAdded(string roomJid, List<string> userJids);
    }
}
