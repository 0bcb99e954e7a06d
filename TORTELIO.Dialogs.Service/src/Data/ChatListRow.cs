using System;

namespace TORTELIO.Dialogs.Service.Data
{
	// Строка списка чатов пользователя: чат + личное состояние (роль, закрепление, прочитанное) одним запросом.
	public sealed class ChatListRow
	{
		public long Id { get; set; }

		public short Type { get; set; }

		public string Title { get; set; }

		public string Description { get; set; }

		public long OwnerId { get; set; }

		public DateTime CreatedAt { get; set; }

		public long? LastMessageId { get; set; }

		public DateTime? LastMessageAt { get; set; }

		public short Role { get; set; }

		/// <summary>
		/// Messages with ids above this count as unread for this user.
		/// </summary>
		public long LastReadMessageId { get; set; }

		public bool IsMuted { get; set; }

		public bool IsPinned { get; set; }

		public bool IsArchived { get; set; }

		// Отметка "отметить непрочитанным".
		public bool IsMarkedUnread { get; set; }

		/// <summary>
		/// Messages with id at or below this are hidden for this user after clearing history.
		/// </summary>
		public long ClearedBeforeId { get; set; }

		public DateTime? MutedUntil { get; set; }

		public bool IsForum { get; set; }

		// Число непрочитанных сообщений пользователя в чате.
		public int UnreadCount { get; set; }

		// Прогресс чтения собеседника в директ-чате.
		public long OthersLastReadMessageId { get; set; }

		// Число непрочитанных упоминаний.
		public int UnreadMentions { get; set; }

		// Прогресс доставки собеседника в директ-чате.
		public long OthersLastDeliveredMessageId { get; set; }

		// Черновик ввода.
		public string DraftText { get; set; }

		public DateTime? DraftUpdatedAt { get; set; }
	}
}
