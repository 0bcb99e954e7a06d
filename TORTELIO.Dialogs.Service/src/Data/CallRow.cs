/*
 * Holds one chat call, keyed by its message id, with the caller, a numeric status, a video flag,
 * the creation time and optional answer and end times.
 */
using System;

namespace TORTELIO.Dialogs.Service.Data
{
	// Запись аудио/видеозвонка чата.
	public sealed class CallRow
	{
		public long MessageId { get; set; }

		public long ChatId { get; set; }

		public long CallerId { get; set; }

		public short Status { get; set; }

		public bool IsVideo { get; set; }

		public DateTime CreatedAt { get; set; }

		public DateTime? AnsweredAt { get; set; }

		public DateTime? EndedAt { get; set; }
	}
}
