/*
 * Flat message record addressed to a user or a group through ToId, ToType and ToJid. Unlike in
 * ChatMessage, its Type and Status are plain ints, not ChatContentType and ChatMessageStatus
 * values.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatMessageEntity
    {
        public long Id { get; set; }

        public DateTime Date { get; set; }

        public long FromId { get; set; }

        public string FromJid { get; set; }

        public long ToId { get; set; }

        public ChatMemberType ToType { get; set; }

        public string ToJid { get; set; }

        public string Body { get; set; }

        public int Type { get; set; }

        public int Status { get; set; }

        public bool IsEncrypt { get; set; }
    }
}
