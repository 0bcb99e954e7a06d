/*
 * Keeps per-user dialog data in PostgreSQL through Dapper: block pairs in DialogBlocks, chat
 * folders in DialogFolders, and settings plus last-seen time in DialogUserSettings. Each public
 * method gets its own connection from OpenAsync, runs one statement and disposes the connection
 * when it returns, so no transaction spans two calls. Folder and settings reads share fixed column
 * lists, and Dapper maps those columns onto FolderRow and UserSettingsRow by name. Folder writes
 * match on both Id and UserId, so a row changes only for its owning user.
 */
using Dapper;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Data;

public sealed class PeopleRepository : IPeopleRepository
{
	readonly IConnectionProvider _connectionProvider;

	/// <summary>
	/// Used by both the SELECT and the RETURNING clause, so reads and inserts yield the same
	/// FolderRow shape; a new folder column must be added here to reach callers.
	/// </summary>
	const string FolderColumns = @"""Id"", ""UserId"", ""Title"", ""Emoji"", ""Position"", ""IncludeDirect"", ""IncludeGroups"",
			""IncludeChannels"", ""OnlyUnread"", ""ExcludeMuted"", ""ChatIds""";

	/// <summary>
	/// LastSeenAt is read here but written only by TouchAsync, never by SaveSettingsAsync.
	/// </summary>
	const string SettingsColumns = @"""UserId"", ""DndEnabled"", ""DndFrom"", ""DndTo"", ""DndDays"", ""StatusText"",
			""StatusEmoji"", ""StatusUntil"", ""LastSeenAt"", ""ShowLastSeen""";

	public PeopleRepository (IConnectionProvider connectionProvider)
	{
		_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
	}

	public async Task SetBlockedAsync (long userId, long blockedUserId, bool blocked, CancellationToken cancellationToken)
	{
		// Repeating a block hits ON CONFLICT DO NOTHING and is not an error; removing a pair that
		// does not exist deletes nothing and also succeeds.
		var sql = blocked
			? @"INSERT INTO public.""DialogBlocks"" (""UserId"", ""BlockedUserId"") VALUES (@UserId, @BlockedUserId) ON CONFLICT DO NOTHING"
			: @"DELETE FROM public.""DialogBlocks"" WHERE ""UserId"" = @UserId AND ""BlockedUserId"" = @BlockedUserId";
		await ExecuteAsync (sql, new { UserId = userId, BlockedUserId = blockedUserId }, cancellationToken).ConfigureAwait (false);
	}

	public async Task<IReadOnlyList<long>> GetBlockedAsync (long userId, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Returns blocked users oldest block first; an empty list means the user blocked nobody.
		var rows = await connection.QueryAsync<long> (new CommandDefinition (@"SELECT ""BlockedUserId"" FROM public.""DialogBlocks"" WHERE ""UserId"" = @UserId ORDER BY ""CreatedAt""", new { UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		return rows.ToList ();
	}

	public async Task<bool> IsBlockedEitherAsync (long userA, long userB, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Checks both directions: if A blocked B, calls with (A, B) and with (B, A) both return
		// true.
		return await connection.ExecuteScalarAsync<bool> (new CommandDefinition (
			@"SELECT EXISTS (SELECT 1 FROM public.""DialogBlocks""
				WHERE (""UserId"" = @A AND ""BlockedUserId"" = @B) OR (""UserId"" = @B AND ""BlockedUserId"" = @A))",
			new { A = userA, B = userB }, cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	public async Task<IReadOnlyList<FolderRow>> GetFoldersAsync (long userId, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Id breaks ties when two folders share a Position, so the order stays stable.
		var rows = await connection.QueryAsync<FolderRow> (new CommandDefinition (@"SELECT " + FolderColumns + @" FROM public.""DialogFolders"" WHERE ""UserId"" = @UserId ORDER BY ""Position"", ""Id""", new { UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		return rows.ToList ();
	}

	public async Task<FolderRow> InsertFolderAsync (FolderRow folder, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (folder);
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// The incoming Position is ignored; SQL sets it to the user's highest Position plus one,
		// or 0 when the user has no folders, e.g. positions 0, 1, 4 give 5. RETURNING hands back
		// the stored row with its generated Id.
		return await connection.QuerySingleAsync<FolderRow> (new CommandDefinition (
			@"INSERT INTO public.""DialogFolders""
				(""UserId"", ""Title"", ""Emoji"", ""Position"", ""IncludeDirect"", ""IncludeGroups"", ""IncludeChannels"", ""OnlyUnread"", ""ExcludeMuted"", ""ChatIds"")
				VALUES (@UserId, @Title, @Emoji,
					COALESCE((SELECT max(""Position"") + 1 FROM public.""DialogFolders"" WHERE ""UserId"" = @UserId), 0),
					@IncludeDirect, @IncludeGroups, @IncludeChannels, @OnlyUnread, @ExcludeMuted, @ChatIds)
				RETURNING " + FolderColumns, folder, cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	public async Task<bool> UpdateFolderAsync (FolderRow folder, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (folder);
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Position and UserId are never changed here; order changes go through
		// ReorderFoldersAsync.
		var changed = await connection.ExecuteAsync (new CommandDefinition (
			@"UPDATE public.""DialogFolders""
				SET ""Title"" = @Title, ""Emoji"" = @Emoji, ""IncludeDirect"" = @IncludeDirect, ""IncludeGroups"" = @IncludeGroups,
					""IncludeChannels"" = @IncludeChannels, ""OnlyUnread"" = @OnlyUnread, ""ExcludeMuted"" = @ExcludeMuted, ""ChatIds"" = @ChatIds
				WHERE ""Id"" = @Id AND ""UserId"" = @UserId", folder, cancellationToken: cancellationToken)).ConfigureAwait (false);
		// False when no folder has this Id for this UserId.
		return changed > 0;
	}

	public async Task<bool> DeleteFolderAsync (long id, long userId, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Deletes only when the folder belongs to the user; false when nothing matched.
		var changed = await connection.ExecuteAsync (new CommandDefinition (@"DELETE FROM public.""DialogFolders"" WHERE ""Id"" = @Id AND ""UserId"" = @UserId", new { Id = id, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		return changed > 0;
	}

	public async Task ReorderFoldersAsync (long userId, IReadOnlyList<long> folderIds, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (folderIds);
		// unnest WITH ORDINALITY numbers ids from 1, so subtracting 1 gives 0-based positions: ids
		// [7, 3, 9] become 7→0, 3→1, 9→2. Folders left out of the list keep their old Position,
		// and ids of other users' folders are skipped by the UserId filter.
		await ExecuteAsync (
			@"UPDATE public.""DialogFolders"" f SET ""Position"" = o.""Position""
				FROM (SELECT id, (ordinality - 1)::smallint AS ""Position"" FROM unnest(@Ids) WITH ORDINALITY AS t(id, ordinality)) o
				WHERE f.""Id"" = o.id AND f.""UserId"" = @UserId",
			new { UserId = userId, Ids = folderIds.ToArray () }, cancellationToken).ConfigureAwait (false);
	}

	public async Task<UserSettingsRow?> GetSettingsAsync (long userId, CancellationToken cancellationToken)
	{
		// Delegates to the batch overload; null when the user has no settings row.
		var rows = await GetSettingsAsync (new [] { userId }, cancellationToken).ConfigureAwait (false);
		return rows.FirstOrDefault ();
	}

	public async Task<IReadOnlyList<UserSettingsRow>> GetSettingsAsync (IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
	{
		// Null or empty input returns at once without opening a connection.
		if (userIds == null || userIds.Count == 0)
			return Array.Empty<UserSettingsRow> ();

		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		// Users without a row are simply absent, so the result may be shorter than the input, and
		// no ORDER BY fixes its order.
		var rows = await connection.QueryAsync<UserSettingsRow> (new CommandDefinition (@"SELECT " + SettingsColumns + @" FROM public.""DialogUserSettings"" WHERE ""UserId"" = ANY(@Ids)", new { Ids = userIds.ToArray () }, cancellationToken: cancellationToken)).ConfigureAwait (false);
		return rows.ToList ();
	}

	public async Task SaveSettingsAsync (UserSettingsRow settings, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (settings);
		// Upsert keyed on UserId that leaves LastSeenAt out of both insert and update, so saving
		// settings keeps the value TouchAsync stored.
		await ExecuteAsync (
			@"INSERT INTO public.""DialogUserSettings""
				(""UserId"", ""DndEnabled"", ""DndFrom"", ""DndTo"", ""DndDays"", ""StatusText"", ""StatusEmoji"", ""StatusUntil"", ""ShowLastSeen"")
				VALUES (@UserId, @DndEnabled, @DndFrom, @DndTo, @DndDays, @StatusText, @StatusEmoji, @StatusUntil, @ShowLastSeen)
				ON CONFLICT (""UserId"") DO UPDATE SET ""DndEnabled"" = EXCLUDED.""DndEnabled"", ""DndFrom"" = EXCLUDED.""DndFrom"",
					""DndTo"" = EXCLUDED.""DndTo"", ""DndDays"" = EXCLUDED.""DndDays"", ""StatusText"" = EXCLUDED.""StatusText"",
					""StatusEmoji"" = EXCLUDED.""StatusEmoji"", ""StatusUntil"" = EXCLUDED.""StatusUntil"", ""ShowLastSeen"" = EXCLUDED.""ShowLastSeen""", settings, cancellationToken).ConfigureAwait (false);
	}

	public async Task TouchAsync (long userId, DateTime at, CancellationToken cancellationToken)
	{
		// Upsert that sets only LastSeenAt; on first insert the other settings columns get the
		// table's defaults, and an existing row keeps them.
		await ExecuteAsync (
			@"INSERT INTO public.""DialogUserSettings"" (""UserId"", ""LastSeenAt"") VALUES (@UserId, @At)
				ON CONFLICT (""UserId"") DO UPDATE SET ""LastSeenAt"" = EXCLUDED.""LastSeenAt""",
			new { UserId = userId, At = at }, cancellationToken).ConfigureAwait (false);
	}

	/// <summary>
	/// Shared path for statements whose result is not needed; the affected-row count is discarded.
	/// </summary>
	async Task ExecuteAsync (string sql, object parameters, CancellationToken cancellationToken)
	{
		await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
		await connection.ExecuteAsync (new CommandDefinition (sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait (false);
	}

	/// <summary>
	/// Every method gets its connection here under the same named connection and disposes it with
	/// await using.
	/// </summary>
	Task<Npgsql.NpgsqlConnection> OpenAsync (CancellationToken cancellationToken) => _connectionProvider.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken);
}
