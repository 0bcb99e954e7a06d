/*
 * Declares member operations on chat rooms: checked user lookup by jids, inviting, deleting, and
 * updating roles, profiles and states. It also sends pushes, including one naming the acting user,
 * room uid and old title.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IChatMemberManager
    {
        List<User> GetUsersWithCheck(List<string> membersJid);

        ChatRoomInfo Invite(ChatMemberInvite request);

        void Delete(DeleteChatMembers request);

        void UpdateRole(List<ChatMemberRole> request);

        void UpdateProfile(ChatMemberUpdateProfile request);

        void UpdateState(ChatMemberUpdateStateRequest request, User user);

        void SendChatPush(SendChatPushRequest request);

        void SendGroupNameChangedPush(long performedActionUser, string roomUid, string oldTitle);
    }
}
