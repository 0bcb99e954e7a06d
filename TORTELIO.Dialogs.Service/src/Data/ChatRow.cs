/*
 * Holds one customer's chat: type, title, description, owner, a direct-chat key, last-message id
 * and time, creation time, and deleted and forum flags.
 */
using System;

namespace TORTELIO.Dialogs.Service.Data
{
	// Запись чата клиента (CustomerId).
	public sealed class ChatRow
	{
		public long Id { get; set; }

		public int CustomerId { get; set; }

		public short Type { get; set; }

		public string Title { get; set; }

		public string Description { get; set; }

		public long OwnerId { get; set; }

		public string DirectKey { get; set; }

		public long? LastMessageId { get; set; }

		public DateTime? LastMessageAt { get; set; }

		public DateTime CreatedAt { get; set; }

		public bool IsDeleted { get; set; }

		public bool IsForum { get; set; }
	}
}
