using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    /// <summary>
    /// Adds MemberUsers to the room GroupUid on behalf of UserId.
    /// </summary>
    public class ChatMemberInvite
    {
        public User CurrentUser { get; set; }

        public long UserId { get; set; }

        public string GroupUid { get; set; }

        public List<User> MemberUsers { get; set; }

        public ChatMemberStates State { get; set; }

        public PushMessageSettings? PushMessageSettingName { get; set; }

        /// <summary>
        /// Whether the room settings must allow the invite.
        /// </summary>
        public bool IsCheckSettings { get; set; }

        public bool IsSendPush { get; set; } = true;
    }
}
