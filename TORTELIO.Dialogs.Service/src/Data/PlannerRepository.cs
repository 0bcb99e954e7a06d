/*
 * Stores scheduled messages and reminders in two PostgreSQL tables through Dapper, mapping columns
 * onto ScheduledRow and ReminderRow by name. Every method gets its connection from OpenAsync and
 * disposes it when it returns. Scheduled messages are inserted, listed and edited, then removed as
 * they are taken, either one by id or in due batches. Reminders stay in their table after firing:
 * FiredAt marks them done, and upserting the same user and message clears it so they fire again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Data
{
	public sealed class ScheduledRow
	{
		public long Id { get; set; }
		public long ChatId { get; set; }
		public long AuthorId { get; set; }
		public string? Text { get; set; }
		public long? ReplyToId { get; set; }
		public long? ThreadRootId { get; set; }
		public string? Attachments { get; set; }
		public long[]? MentionIds { get; set; }
		public DateTime SendAt { get; set; }
		public DateTime CreatedAt { get; set; }
	}

	public sealed class ReminderRow
	{
		public long Id { get; set; }
		public long UserId { get; set; }
		public long ChatId { get; set; }
		public long MessageId { get; set; }
		public DateTime RemindAt { get; set; }
		public DateTime? FiredAt { get; set; }
	}

	/// <summary>
	/// Storage-server access for scheduled messages and reminders. All methods open
	/// their own connection, mirroring <see cref="DialogRepository"/>.
	/// </summary>
	public sealed class PlannerRepository : IPlannerRepository
	{
		readonly IConnectionProvider _connectionProvider;

		/// <summary>
		/// Shared by every SELECT and RETURNING on the scheduled table, so each read fills the same
		/// ScheduledRow properties.
		/// </summary>
		const string ScheduledColumns = @"""Id"", ""ChatId"", ""AuthorId"", ""Text"", ""ReplyToId"", ""ThreadRootId"",
			""Attachments"", ""MentionIds"", ""SendAt"", ""CreatedAt""";

		const string ReminderColumns = @"""Id"", ""UserId"", ""ChatId"", ""MessageId"", ""RemindAt"", ""FiredAt""";

		public PlannerRepository (IConnectionProvider connectionProvider)
		{
			_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
		}

		/// <summary>
		/// Id and CreatedAt are left out of the insert and read back through RETURNING, so the
		/// returned row carries the values the database assigned rather than those on the argument.
		/// </summary>
		public async Task<ScheduledRow> InsertScheduledAsync (ScheduledRow row, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull (row);
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			return await connection.QuerySingleAsync<ScheduledRow> (
				new CommandDefinition (@"INSERT INTO public.""DialogScheduledMessages""
				(""ChatId"", ""AuthorId"", ""Text"", ""ReplyToId"", ""ThreadRootId"", ""Attachments"", ""MentionIds"", ""SendAt"")
				VALUES (@ChatId, @AuthorId, @Text, @ReplyToId, @ThreadRootId, @Attachments, @MentionIds, @SendAt)
				RETURNING " + ScheduledColumns, row, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// Returns null when no row has this id.
		/// </summary>
		public async Task<ScheduledRow?> GetScheduledAsync (long id, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			return await connection.QuerySingleOrDefaultAsync<ScheduledRow> (
				new CommandDefinition ("SELECT " + ScheduledColumns +
					@" FROM public.""DialogScheduledMessages"" WHERE ""Id"" = @Id",
					new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// Sorting by Id after SendAt gives rows with equal send times a fixed order between calls.
		/// </summary>
		public async Task<IReadOnlyList<ScheduledRow>> GetScheduledAsync (long chatId, long authorId, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			var rows = await connection.QueryAsync<ScheduledRow> (
				new CommandDefinition ("SELECT " + ScheduledColumns + @" FROM public.""DialogScheduledMessages""
				WHERE ""ChatId"" = @ChatId AND ""AuthorId"" = @AuthorId ORDER BY ""SendAt"", ""Id""",
					new { ChatId = chatId, AuthorId = authorId }, cancellationToken: cancellationToken)).ConfigureAwait (false);

			return System.Linq.Enumerable.ToList (rows);
		}

		/// <summary>
		/// count(*) yields a bigint in PostgreSQL; the ::int cast lets the scalar map to int.
		/// </summary>
		public async Task<int> CountScheduledAsync (long chatId, long authorId, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			return await connection.ExecuteScalarAsync<int> (
				new CommandDefinition (@"SELECT count(*)::int FROM public.""DialogScheduledMessages"" WHERE ""ChatId"" = @ChatId AND ""AuthorId"" = @AuthorId",
					new { ChatId = chatId, AuthorId = authorId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// A null text is stored as an empty string. An id with no row updates nothing and raises
		/// no error.
		/// </summary>
		public async Task UpdateScheduledAsync (long id, string text, DateTime sendAt, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			await connection.ExecuteAsync (
				new CommandDefinition (@"UPDATE public.""DialogScheduledMessages"" SET ""Text"" = @Text, ""SendAt"" = @SendAt WHERE ""Id"" = @Id",
					new { Id = id, Text = text ?? string.Empty, SendAt = sendAt }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// DELETE … RETURNING reads and removes the row in one statement, so two concurrent callers
		/// cannot both receive it; the second gets null.
		/// </summary>
		public async Task<ScheduledRow?> TakeScheduledAsync (long id, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			return await connection.QuerySingleOrDefaultAsync<ScheduledRow> (
				new CommandDefinition (@"DELETE FROM public.""DialogScheduledMessages"" WHERE ""Id"" = @Id RETURNING " + ScheduledColumns,
					new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// FOR UPDATE SKIP LOCKED lets concurrent callers pass over rows another transaction has
		/// already locked, so each due row is claimed by one caller only. For example, with now at
		/// 12:00, limit 2 and rows due at 11:00, 11:30 and 11:45, the first two are deleted and
		/// returned, and the third stays for a later call. Once returned, the rows no longer exist
		/// in the table.
		/// </summary>
		public async Task<IReadOnlyList<ScheduledRow>> TakeDueScheduledAsync (DateTime now, int limit, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			var rows = await connection.QueryAsync<ScheduledRow> (
				new CommandDefinition (@"DELETE FROM public.""DialogScheduledMessages"" WHERE ""Id"" IN (
					SELECT ""Id"" FROM public.""DialogScheduledMessages""
					WHERE ""SendAt"" <= @Now ORDER BY ""SendAt"" LIMIT @Limit FOR UPDATE SKIP LOCKED)
				RETURNING " + ScheduledColumns, new { Now = now, Limit = limit }, cancellationToken: cancellationToken)).ConfigureAwait (false);

			// RETURNING gives no guaranteed order, so the batch is sorted again by SendAt, then
			// Id.
			return System.Linq.Enumerable.ToList (System.Linq.Enumerable.ThenBy (System.Linq.Enumerable.OrderBy (rows, r => r.SendAt), r => r.Id));
		}

		public async Task<ReminderRow> UpsertReminderAsync (ReminderRow row, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull (row);
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			// Re-arm an existing reminder for the same message; otherwise insert a new one.
			var existing = await connection.QuerySingleOrDefaultAsync<ReminderRow> (
				new CommandDefinition (@"UPDATE public.""DialogReminders"" SET ""RemindAt"" = @RemindAt, ""FiredAt"" = NULL
				WHERE ""UserId"" = @UserId AND ""MessageId"" = @MessageId RETURNING " + ReminderColumns,
					row, cancellationToken: cancellationToken)).ConfigureAwait (false);

			// A matched row keeps its original ChatId; only RemindAt and FiredAt change.
			if (existing != null)
				return existing;

			return await connection.QuerySingleAsync<ReminderRow> (
				new CommandDefinition (@"INSERT INTO public.""DialogReminders"" (""UserId"", ""ChatId"", ""MessageId"", ""RemindAt"")
				VALUES (@UserId, @ChatId, @MessageId, @RemindAt) RETURNING " + ReminderColumns,
					row, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// Fired reminders are included, because nothing filters on FiredAt.
		/// </summary>
		public async Task<IReadOnlyList<ReminderRow>> GetRemindersAsync (long userId, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			var rows = await connection.QueryAsync<ReminderRow> (
				new CommandDefinition ("SELECT " + ReminderColumns +
					@" FROM public.""DialogReminders"" WHERE ""UserId"" = @UserId ORDER BY ""RemindAt""",
					new { UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait (false);

			return System.Linq.Enumerable.ToList (rows);
		}

		/// <summary>
		/// The UserId condition means a user can remove only their own reminder; the result is
		/// false when the id is missing or belongs to someone else.
		/// </summary>
		public async Task<bool> DeleteReminderAsync (long id, long userId, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			var affected = await connection.ExecuteAsync (
				new CommandDefinition (@"DELETE FROM public.""DialogReminders"" WHERE ""Id"" = @Id AND ""UserId"" = @UserId",
					new { Id = id, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait (false);

			return affected > 0;
		}

		/// <summary>
		/// Fired reminders are marked with FiredAt rather than deleted. The FiredAt IS NULL filter
		/// fires each one once until UpsertReminderAsync clears it, and SKIP LOCKED keeps
		/// concurrent callers from marking the same row.
		/// </summary>
		public async Task<IReadOnlyList<ReminderRow>> FireDueRemindersAsync (DateTime now, int limit, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			var rows = await connection.QueryAsync<ReminderRow> (
				new CommandDefinition (@"UPDATE public.""DialogReminders"" SET ""FiredAt"" = @Now WHERE ""Id"" IN (
					SELECT ""Id"" FROM public.""DialogReminders""
					WHERE ""FiredAt"" IS NULL AND ""RemindAt"" <= @Now ORDER BY ""RemindAt"" LIMIT @Limit FOR UPDATE SKIP LOCKED)
				RETURNING " + ReminderColumns, new { Now = now, Limit = limit }, cancellationToken: cancellationToken)).ConfigureAwait (false);

			return System.Linq.Enumerable.ToList (rows);
		}

		/// <summary>
		/// The caller owns the returned connection and disposes it with await using.
		/// </summary>
		Task<NpgsqlConnection> OpenAsync (CancellationToken cancellationToken)
		{
			return _connectionProvider.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken);
		}
	}
}
