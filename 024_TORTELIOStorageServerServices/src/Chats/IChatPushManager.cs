using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Push;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Services.Chats
{
    /// <summary>
    /// Sends push notifications to groups and lists a user's push devices.
    /// </summary>
    public interface IChatPushManager
    {
        void PushMessageToGroup(PushMessage request);

        void PushGroupAdded(string roomJid, List<string> userJids);

        void ChatPushMessage(PushMessage request);

        List<PushDevice> GetPushDeviceList(long userId);

        void PushMessage(string message);

        /// <summary>
        /// Resolves member info by user type relative to the given user.
        /// </summary>
        IList<ChatMemberInfo> GetChatMembersInfo(List<UserType> membersUsersTypes, long userId);
    }
}
