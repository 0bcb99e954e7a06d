using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    /// <summary>
    /// A push about a room; the room may be given by GroupUid and the receivers by UserJids.
    /// </summary>
    public class SendChatPushRequest
    {
        public string GroupUid { get; set; }

        public ChatRoomInfo Room { get; set; }

        public User Sender { get; set; }

        public PushMessageSettings Setting { get; set; }

        public List<string> UserJids { get; set; }

        public List<User> Users { get; set; }
    }
}
