/*
 * Plain data holder describing a chat room: its id, type, title and description, the jids kept as
 * owner and current, its member list, and an optional last-activity time that may be null.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.ChatServer.Services.Entities
{
    public sealed class ChatRoomShortInfo
    {
        public string ChatId { get; set; }
        public ChatRoomInfoTypesEnum Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string OwnerJid { get; set; }
        public string CurrentJid { get; set; }
        public List<ChatMemberShort> Members { get; set; }
        public DateTime? LastActivityDate { get; set; }
    }
}
