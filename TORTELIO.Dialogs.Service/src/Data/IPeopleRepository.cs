/*
 * Declares per-user storage for blocks between users, chat folders and user settings, plus a touch
 * call that records an activity time. Folder update and delete report a bool result, and deletes
 * are scoped by both folder id and user id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Dialogs.Service.Data;

public interface IPeopleRepository
{
	/// <summary>
	/// A single method both adds and removes a block, chosen by the blocked flag.
	/// </summary>
	Task SetBlockedAsync (long userId, long blockedUserId, bool blocked, CancellationToken cancellationToken);

	Task<IReadOnlyList<long>> GetBlockedAsync (long userId, CancellationToken cancellationToken);

	/// <summary>
	/// This takes two users and answers one bool for whether a block exists in either direction.
	/// </summary>
	Task<bool> IsBlockedEitherAsync (long userA, long userB, CancellationToken cancellationToken);

	Task<IReadOnlyList<FolderRow>> GetFoldersAsync (long userId, CancellationToken cancellationToken);

	Task<FolderRow> InsertFolderAsync (FolderRow folder, CancellationToken cancellationToken);

	Task<bool> UpdateFolderAsync (FolderRow folder, CancellationToken cancellationToken);

	Task<bool> DeleteFolderAsync (long id, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// The folder order is given as a list of folder ids for one user.
	/// </summary>
	Task ReorderFoldersAsync (long userId, IReadOnlyList<long> folderIds, CancellationToken cancellationToken);

	Task<UserSettingsRow> GetSettingsAsync (long userId, CancellationToken cancellationToken);

	/// <summary>
	/// This overload batches settings for many users. It returns a list of rows rather than a
	/// dictionary.
	/// </summary>
	Task<IReadOnlyList<UserSettingsRow>> GetSettingsAsync (IReadOnlyCollection<long> userIds, CancellationToken cancellationToken);

	Task SaveSettingsAsync (UserSettingsRow settings, CancellationToken cancellationToken);

	Task TouchAsync (long userId, DateTime at, CancellationToken cancellationToken);
}
