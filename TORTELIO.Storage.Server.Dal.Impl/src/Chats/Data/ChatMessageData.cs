/*
 * Plain holder for one chat message record: room, sender, chat id, text, status, date, IsEnrypt
 * flag and content type, each a settable property.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats.Data
{
	internal sealed class ChatMessageData
	{
		public long Id { get; set; }

		public long RoomId { get; set; }

		public long FromId { get; set; }

		public string ChatId { get; set; }

		public string Text { get; set; }

		public ChatMessageStatus Status { get; set; }

		public DateTime Date { get; set; }

		public bool IsEnrypt { get; set; }

		public ChatContentType Type { get; set; }

	}
}
