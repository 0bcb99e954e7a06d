/*
 * Declares saving chat room info, registering a user by link, and reading rooms for a user or by
 * invite link.
 */
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IChatManager
    {
        void Save(ChatRoomInfo item);

        ChatRoomInfo Registry(string link, User user);

        /// <summary>
        /// groupType is optional; null is the default.
        /// </summary>
        ChatRoomData Get(long userId, List<string> groupType = null);

        ChatRoomInfo GetByLink(string inviteLink, long userId);
    }
}
