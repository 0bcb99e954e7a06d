/*
 * Declares per-user social state: blocks, chat folders and their order, settings and status, and
 * presence. IsBlockedEitherAsync and TouchAsync take raw user ids with no DialogsUser.
 * GetPresenceAsync takes the viewer as Ks24Credentials.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IPeopleService
{
    /// <summary>
    /// One call both sets and clears a block, chosen by the blocked flag.
    /// </summary>
    Task SetBlockedAsync (DialogsUser user, long userId, bool blocked, CancellationToken cancellationToken);

    Task<IReadOnlyList<long>> GetBlockedAsync (DialogsUser user, CancellationToken cancellationToken);

    Task<bool> IsBlockedEitherAsync (long userA, long userB, CancellationToken cancellationToken);

    Task<IReadOnlyList<FolderDto>> GetFoldersAsync (DialogsUser user, CancellationToken cancellationToken);

    Task<FolderDto> CreateFolderAsync (DialogsUser user, FolderRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike CreateFolderAsync, an update may return null.
    /// </summary>
    Task<FolderDto?> UpdateFolderAsync (DialogsUser user, long id, FolderRequest request, CancellationToken cancellationToken);

    Task DeleteFolderAsync (DialogsUser user, long id, CancellationToken cancellationToken);

    Task ReorderFoldersAsync (DialogsUser user, FolderOrderRequest request, CancellationToken cancellationToken);

    Task<UserSettingsDto> GetSettingsAsync (DialogsUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a whole UserSettingsDto and returns one. GetSettingsAsync and SetStatusAsync return
    /// the same type.
    /// </summary>
    Task<UserSettingsDto> SaveSettingsAsync (DialogsUser user, UserSettingsDto request, CancellationToken cancellationToken);

    Task<UserSettingsDto> SetStatusAsync (DialogsUser user, UserStatusRequest request, CancellationToken cancellationToken);

    Task<IReadOnlyList<PresenceDto>> GetPresenceAsync (Ks24Credentials viewer, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken);

    Task TouchAsync (long userId, CancellationToken cancellationToken);
}
