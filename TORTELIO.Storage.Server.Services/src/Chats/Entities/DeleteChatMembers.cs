/*
 * Holds the request to remove members, given by JID, from the group chat GroupUid, on behalf of
 * CurrentUser.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    public class DeleteChatMembers
    {
        public User CurrentUser { get; set; }

        public string GroupUid { get; set; }

        public List<string> MembersJid { get; set; }
    }
}
