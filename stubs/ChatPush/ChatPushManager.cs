// Plain stand-in for the chat push sender: the APNs and FCM gateways can't be had here, so a push
// is accepted and goes nowhere.
using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Chats;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    public sealed class ChatPushManager : IChatPushManager
    {
        public void PushGroupAdded(string roomJid, List<string> userJids)
        {
        }
    }
}
