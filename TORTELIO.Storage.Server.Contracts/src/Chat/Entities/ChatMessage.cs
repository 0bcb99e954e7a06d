/*
 * Chat message with its room, sender, text, status, date, encryption flag and content type, plus a
 * list of attachment references.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatMessage
    {
        public long Id { get; set; }

        public long RoomId { get; set; }

        public long FromId { get; set; }

        public string FromJid { get; set; }

        public string ChatId { get; set; }

        public string Text { get; set; }

        public ChatMessageStatus Status { get; set; }

        public DateTime Date { get; set; }

        public bool IsEncrypt { get; set; }

        /// <summary>
        /// An unset Type reads as Text and an unset Status as Default, also named Sent, because
        /// both are 0. Each attachment reference carries its own ChatContentType.
        /// </summary>
        public ChatContentType Type { get; set; }

        public string ExternalId { get; set; }

        public List<ChatMessageAttachment> Attachments { get; set; }
    }
}
