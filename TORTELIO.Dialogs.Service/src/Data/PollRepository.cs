/*
 * Stores polls, their ordered options and per-user votes in PostgreSQL through Dapper. A poll and
 * its options are written in a single transaction. Each read takes a batch of message ids and goes
 * through QueryAsync, which binds them as an array for ANY(@Ids). Voting replaces a user's whole
 * set of choices inside a transaction, and closing only sets the IsClosed flag.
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
	public sealed class PollRow
	{
		public long MessageId { get; set; }
		public long ChatId { get; set; }
		public string? Question { get; set; }
		public bool IsMultiple { get; set; }
		public bool IsAnonymous { get; set; }
		public bool IsClosed { get; set; }
	}

	public sealed class PollOptionRow
	{
		public long Id { get; set; }
		public long MessageId { get; set; }
		public short Position { get; set; }
		public string? Text { get; set; }
	}

	public sealed class PollVoteRow
	{
		public long MessageId { get; set; }
		public long OptionId { get; set; }
		public long UserId { get; set; }
	}

	/// <summary>
	/// Storage-server access for polls and their votes. Each method opens its own
	/// connection, mirroring <see cref="DialogRepository"/>.
	/// </summary>
	public sealed class PollRepository : IPollRepository
	{
		readonly IConnectionProvider _connectionProvider;

		public PollRepository (IConnectionProvider connectionProvider)
		{
			_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
		}

		public async Task InsertPollAsync (PollRow poll, IReadOnlyList<string> options, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull (poll);
			ArgumentNullException.ThrowIfNull (options);

			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			// If any insert throws before CommitAsync, disposing the uncommitted transaction rolls
			// it back, so a poll is never left without its options.
			await using var transaction = await connection.BeginTransactionAsync (cancellationToken).ConfigureAwait (false);

			await connection.ExecuteAsync (new CommandDefinition (@"INSERT INTO public.""DialogPolls""
				(""MessageId"", ""ChatId"", ""Question"", ""IsMultiple"", ""IsAnonymous"")
				VALUES (@MessageId, @ChatId, @Question, @IsMultiple, @IsAnonymous)", poll,
				transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait (false);

			var rows = new List<PollOptionRow> ();
			// Position follows list order; options ["Yes", "No"] become positions 0 and 1, which
			// GetOptionsAsync sorts by.
			for (var i = 0; i < options.Count; i++)
				rows.Add (new PollOptionRow { MessageId = poll.MessageId, Position = (short) i, Text = options [i] });

			// Given a list, Dapper runs this insert once per element, all inside the same
			// transaction.
			await connection.ExecuteAsync (new CommandDefinition (@"INSERT INTO public.""DialogPollOptions"" (""MessageId"", ""Position"", ""Text"")
				VALUES (@MessageId, @Position, @Text)", rows, transaction: transaction,
				cancellationToken: cancellationToken)).ConfigureAwait (false);

			await transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
		}

		public async Task<IReadOnlyList<PollRow>> GetPollsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
		{
			// Null or empty input returns an empty list without opening a connection.
			if (messageIds == null || messageIds.Count == 0)
				return Array.Empty<PollRow> ();

			return await QueryAsync<PollRow> (@"SELECT ""MessageId"", ""ChatId"", ""Question"", ""IsMultiple"", ""IsAnonymous"", ""IsClosed""
				FROM public.""DialogPolls"" WHERE ""MessageId"" = ANY(@Ids)", messageIds, cancellationToken).ConfigureAwait (false);
		}

		public async Task<IReadOnlyList<PollOptionRow>> GetOptionsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
		{
			if (messageIds == null || messageIds.Count == 0)
				return Array.Empty<PollOptionRow> ();

			return await QueryAsync<PollOptionRow> (@"SELECT ""Id"", ""MessageId"", ""Position"", ""Text""
				FROM public.""DialogPollOptions"" WHERE ""MessageId"" = ANY(@Ids) ORDER BY ""MessageId"", ""Position""",
				messageIds, cancellationToken).ConfigureAwait (false);
		}

		public async Task<IReadOnlyList<PollVoteRow>> GetVotesAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
		{
			if (messageIds == null || messageIds.Count == 0)
				return Array.Empty<PollVoteRow> ();

			// Votes come back ordered by CreatedAt even though that column is not selected.
			return await QueryAsync<PollVoteRow> (@"SELECT ""MessageId"", ""OptionId"", ""UserId""
				FROM public.""DialogPollVotes"" WHERE ""MessageId"" = ANY(@Ids) ORDER BY ""CreatedAt""",
				messageIds, cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// Replaces a user's votes on a poll with the given options; an empty set
		/// clears them.
		/// </summary>
		public async Task SetVoteAsync (long messageId, long userId, IReadOnlyCollection<long> optionIds, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			await using var transaction = await connection.BeginTransactionAsync (cancellationToken).ConfigureAwait (false);

			// A null option set is treated as empty, so the delete still runs and the user's votes
			// are cleared.
			var args = new { MessageId = messageId, UserId = userId, OptionIds = System.Linq.Enumerable.ToArray (optionIds ?? Array.Empty<long> ()) };

			await connection.ExecuteAsync (new CommandDefinition (@"DELETE FROM public.""DialogPollVotes"" WHERE ""MessageId"" = @MessageId AND ""UserId"" = @UserId",
				args, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait (false);

			// Delete and insert share the transaction, so other readers never see the user with no
			// votes in the middle of a change.
			if (args.OptionIds.Length > 0)
			{
				// unnest expands the array into one row per option; [5, 7] inserts (message, 5,
				// user) and (message, 7, user), and ON CONFLICT DO NOTHING skips a row that would
				// violate a unique constraint instead of failing the transaction.
				await connection.ExecuteAsync (new CommandDefinition (@"INSERT INTO public.""DialogPollVotes"" (""MessageId"", ""OptionId"", ""UserId"")
				SELECT @MessageId, unnest(@OptionIds), @UserId ON CONFLICT DO NOTHING", args, transaction: transaction,
					cancellationToken: cancellationToken)).ConfigureAwait (false);
			}

			await transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// A message id with no poll updates nothing and raises no error.
		/// </summary>
		public async Task CloseAsync (long messageId, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			await connection.ExecuteAsync (new CommandDefinition (@"UPDATE public.""DialogPolls"" SET ""IsClosed"" = true WHERE ""MessageId"" = @MessageId",
				new { MessageId = messageId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		async Task<IReadOnlyList<T>> QueryAsync<T> (string sql, IReadOnlyCollection<long> ids, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			// The ids are copied to an array so Npgsql sends them as a single array parameter for
			// ANY(@Ids).
			var rows = await connection.QueryAsync<T> (new CommandDefinition (sql, new { Ids = System.Linq.Enumerable.ToArray (ids) },
				cancellationToken: cancellationToken)).ConfigureAwait (false);

			return System.Linq.Enumerable.ToList (rows);
		}

		Task<NpgsqlConnection> OpenAsync (CancellationToken cancellationToken)
		{
			return _connectionProvider.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken);
		}
	}
}
