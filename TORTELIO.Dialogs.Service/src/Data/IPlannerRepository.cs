/*
 * Declares storage for scheduled messages and reminders. Scheduled rows are inserted, listed or
 * counted per chat and author, edited in text and send time, and taken either one by id or as a
 * due batch bounded by a time and a limit. Reminders are upserted and listed per user, deleted
 * under the owning user's id, and fired in due batches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Dialogs.Service.Data;

public interface IPlannerRepository
{
	Task<ScheduledRow> InsertScheduledAsync (ScheduledRow row, CancellationToken cancellationToken);

	Task<ScheduledRow> GetScheduledAsync (long id, CancellationToken cancellationToken);

	Task<IReadOnlyList<ScheduledRow>> GetScheduledAsync (long chatId, long authorId, CancellationToken cancellationToken);

	Task<int> CountScheduledAsync (long chatId, long authorId, CancellationToken cancellationToken);

	Task UpdateScheduledAsync (long id, string text, DateTime sendAt, CancellationToken cancellationToken);

	/// <summary>
	/// This returns the row taken, in contrast to the plain GetScheduledAsync overload above.
	/// </summary>
	Task<ScheduledRow> TakeScheduledAsync (long id, CancellationToken cancellationToken);

	Task<IReadOnlyList<ScheduledRow>> TakeDueScheduledAsync (DateTime now, int limit, CancellationToken cancellationToken);

	Task<ReminderRow> UpsertReminderAsync (ReminderRow row, CancellationToken cancellationToken);

	Task<IReadOnlyList<ReminderRow>> GetRemindersAsync (long userId, CancellationToken cancellationToken);

	Task<bool> DeleteReminderAsync (long id, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// Like TakeDueScheduledAsync, this takes the current time and a batch limit from the caller.
	/// </summary>
	Task<IReadOnlyList<ReminderRow>> FireDueRemindersAsync (DateTime now, int limit, CancellationToken cancellationToken);
}
