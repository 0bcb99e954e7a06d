/*
 * Stores call links and call recordings in Postgres through Dapper, taking a fresh connection from
 * the provider for every call and disposing it when the call ends. Links are inserted and then
 * looked up by code, and a lookup returns a link only while its expiry is later than the time the
 * caller passes in. Recordings go through a fixed sequence: they are inserted when started and
 * stopped by setting StoppedAt. They stay listed as pending imports until they are marked either
 * imported, with a message id, or failed, with an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Data
{
	public sealed class CallLinkRepository : ICallLinkRepository
	{
		private readonly IConnectionProvider _connectionProvider;

		public CallLinkRepository (IConnectionProvider connectionProvider)
		{
			_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
		}

		public async Task InsertLinkAsync (CallLinkRow link, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull (link);
			await ExecuteAsync (
				@"INSERT INTO public.""DialogCallLinks"" (""Code"", ""ChatId"", ""CreatedBy"", ""ExpiresAt"")
				VALUES (@Code, @ChatId, @CreatedBy, @ExpiresAt)",
				link, cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// Expiry is compared against the caller's now, not the database clock. An unknown or
		/// expired code yields null, and more than one live row for a code makes
		/// QuerySingleOrDefaultAsync throw.
		/// </summary>
		public async Task<CallLinkRow> FindLinkAsync (string code, DateTime now, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			return await connection.QuerySingleOrDefaultAsync<CallLinkRow> (new CommandDefinition (
					@"SELECT ""Code"", ""ChatId"", ""CreatedBy"", ""ExpiresAt"" FROM public.""DialogCallLinks""
				WHERE ""Code"" = @Code AND ""ExpiresAt"" > @Now",
					new { Code = code, Now = now }, cancellationToken: cancellationToken))
				.ConfigureAwait (false);
		}

		public async Task InsertRecordingAsync (RecordingRow recording, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull (recording);
			await ExecuteAsync (
				@"INSERT INTO public.""DialogRecordings"" (""EgressId"", ""ChatId"", ""StartedBy"", ""FilePath"")
				VALUES (@EgressId, @ChatId, @StartedBy, @FilePath)",
				recording, cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// Returns the newest recording of the chat with no StoppedAt, or null if there is none.
		/// LIMIT 1 keeps the single-row read valid even when several unstopped rows exist.
		/// </summary>
		public async Task<RecordingRow> GetActiveRecordingAsync (long chatId, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			return await connection.QuerySingleOrDefaultAsync<RecordingRow> (new CommandDefinition (
					@"SELECT ""EgressId"", ""ChatId"", ""StartedBy"", ""FilePath"", ""StartedAt"", ""StoppedAt""
				FROM public.""DialogRecordings"" WHERE ""ChatId"" = @ChatId AND ""StoppedAt"" IS NULL
				ORDER BY ""StartedAt"" DESC LIMIT 1",
					new { ChatId = chatId }, cancellationToken: cancellationToken))
				.ConfigureAwait (false);
		}

		/// <summary>
		/// The StoppedAt IS NULL filter keeps the first stop time. A repeated stop for the same
		/// egress updates no rows and raises no error.
		/// </summary>
		public async Task StopRecordingAsync (string egressId, DateTime stoppedAt, CancellationToken cancellationToken)
		{
			await ExecuteAsync (
				@"UPDATE public.""DialogRecordings"" SET ""StoppedAt"" = @StoppedAt WHERE ""EgressId"" = @EgressId AND ""StoppedAt"" IS NULL",
				new { EgressId = egressId, StoppedAt = stoppedAt }, cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// Pending means neither imported nor failed, so a row with Error set never comes back
		/// here. For example, with limit 10 and 25 pending rows, this returns the 10 oldest by
		/// StartedAt. ToList provides the IReadOnlyList the signature requires.
		/// </summary>
		public async Task<IReadOnlyList<RecordingRow>> GetPendingImportsAsync (int limit, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			var rows = await connection.QueryAsync<RecordingRow> (new CommandDefinition (
					@"SELECT ""EgressId"", ""ChatId"", ""StartedBy"", ""FilePath"", ""StartedAt"", ""StoppedAt"", ""ImportedAt"", ""MessageId"", ""Error""
				FROM public.""DialogRecordings"" WHERE ""ImportedAt"" IS NULL AND ""Error"" IS NULL
				ORDER BY ""StartedAt"" LIMIT @Limit",
					new { Limit = limit }, cancellationToken: cancellationToken))
				.ConfigureAwait (false);
			return rows.ToList ();
		}

		/// <summary>
		/// COALESCE keeps an existing StoppedAt and fills in the import time only when the
		/// recording was never stopped. After this call the row has StoppedAt set either way.
		/// </summary>
		public async Task MarkImportedAsync (string egressId, long messageId, DateTime at, CancellationToken cancellationToken)
		{
			await ExecuteAsync (
				@"UPDATE public.""DialogRecordings""
				SET ""ImportedAt"" = @At, ""MessageId"" = @MessageId, ""StoppedAt"" = COALESCE(""StoppedAt"", @At)
				WHERE ""EgressId"" = @EgressId",
				new { EgressId = egressId, MessageId = messageId, At = at }, cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// A null error is stored as "unknown", so Error is never null afterwards and the row
		/// leaves the pending list. left(..., 512) cuts a longer message to its first 512
		/// characters, and StoppedAt is filled the same way as on import.
		/// </summary>
		public async Task MarkFailedAsync (string egressId, string error, DateTime at, CancellationToken cancellationToken)
		{
			await ExecuteAsync (
				@"UPDATE public.""DialogRecordings""
				SET ""Error"" = left(@Error, 512), ""StoppedAt"" = COALESCE(""StoppedAt"", @At)
				WHERE ""EgressId"" = @EgressId",
				new { EgressId = egressId, Error = error ?? "unknown", At = at }, cancellationToken).ConfigureAwait (false);
		}

		private async Task ExecuteAsync (string sql, object parameters, CancellationToken cancellationToken)
		{
			await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
			await connection.ExecuteAsync (new CommandDefinition (sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait (false);
		}

		/// <summary>
		/// Every query uses the connection named by ConstsRepositories.R7StorageServerConnection.
		/// Callers own the returned connection and dispose it with await using.
		/// </summary>
		private Task<NpgsqlConnection> OpenAsync (CancellationToken cancellationToken)
		{
			return _connectionProvider.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken);
		}
	}
}
