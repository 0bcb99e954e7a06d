using System;
using System.Collections.Generic;

namespace TORTELIO.Dialogs.Service.Data
{
	// Запрос перехода статуса звонка из статусов From в статус To.
	public sealed class CallTransition
	{
		public long MessageId { get; set; }

		/// <summary>
		/// The move to To applies only if the current status is in From; an empty From allows no
		/// move.
		/// </summary>
		public short To { get; set; }

		// Допустимые исходные статусы.
		public IReadOnlyCollection<short> From { get; set; } = Array.Empty<short>();

		public DateTime? AnsweredAt { get; set; }

		public DateTime? EndedAt { get; set; }
	}
}
