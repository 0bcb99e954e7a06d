/*
 * Holds data about one call in a group: its ids, call kind, start and optional end time, duration,
 * owner and member list, with no behaviour.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public class CallInfo
    {
        public string GroupUid { get; set; }

        public string CallUid { get; set; }

        public CallChatTypes Type { get; set; }

        public DateTime Start { get; set; }

        public DateTime? End { get; set; }

        public int Duration { get; set; }

        public string OwnerJid { get; set; }

        public List<string> Members { get; set; }
    }
}
