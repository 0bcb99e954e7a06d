/*
 * Serves the people features of the dialogs service: blocking, chat folders, do-not-disturb and
 * status settings, and presence. Each mutating call checks and normalizes its input, writes
 * through the people repository, then publishes a settings.updated event for the acting user.
 * Settings are loaded or defaulted by LoadSettingsAsync, edited in memory (ApplyStatus for the
 * status part), saved, and mapped back by ToDto, which hides expired statuses. Presence is built
 * per user by ToPresence from the stored last-seen time and settings. Users with no status of
 * their own then get a calendar meeting status through ApplyMeeting.
 */
#nullable enable

using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// The only mutable state is _lastTouch, which every caller of one instance shares; the repository,
/// publisher and calendar are fixed at construction.
/// </summary>
public sealed class PeopleService: IPeopleService
{
    // Presence windows: online within 90 s of the last touch; "was recently"
    // up to three days.
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds (90);
    /// <summary>
    /// Used only when a user hides last seen, to give a coarse flag instead of a timestamp.
    /// </summary>
    public static readonly TimeSpan RecentlyWindow = TimeSpan.FromDays (3);

    // Touch at most once per interval per user per service instance.
    static readonly TimeSpan TouchInterval = TimeSpan.FromSeconds (60);

    // Folder list limits.
    const int MaxFolders = 20;
    const int MaxFolderChats = 500;
    const int MaxTitleLength = 64;
    const int MaxEmojiLength = 16;
    const int MaxStatusLength = 100;
    const int MaxPresenceUsers = 200;

    /// <summary>
    /// DND bounds are minutes since midnight, so valid values run from 0 to 1439; 22:00 is stored
    /// as 1320.
    /// </summary>
    const int MinutesPerDay = 1440;
    /// <summary>
    /// Seven low bits, one per weekday; 127 sets all seven, and SaveSettingsAsync masks requested
    /// days with it so any higher bits are dropped.
    /// </summary>
    const short AllDays = 127;

    // Automatic "In a meeting" status.
    const string MeetingEmoji = "📅";
    const string MeetingText = "На встрече";

	readonly IPeopleRepository _people;
	readonly IDialogEventPublisher _events;
    readonly IKs24Calendar _calendar;

    // Per-instance rate limit for the presence touch.
    readonly System.Collections.Concurrent.ConcurrentDictionary<long, DateTime> _lastTouch = new ();

	public PeopleService (IPeopleRepository people, IDialogEventPublisher events,
        IKs24Calendar calendar)
	{
		_people = people ?? throw new ArgumentNullException (nameof (people));
		_events = events ?? throw new ArgumentNullException (nameof (events));
		_calendar = calendar ?? throw new ArgumentNullException (nameof (calendar));
	}

    // The person is busy in a SOLNOLIX meeting: a synthetic status, unless they
    // set a status themselves.
    public static void ApplyMeeting (PresenceDto? presence, DateTime? busyUntil)
    {
        // Leaves the presence unchanged when there is no presence, no busy end time, or a status
        // text is already set, so a meeting never overwrites a status the user chose.
        if (presence == null || busyUntil is not { } until || !string.IsNullOrEmpty (presence.StatusText)) {
            return;
        }

        presence.StatusEmoji = MeetingEmoji;
        presence.StatusText = MeetingText;
        // The synthetic status ends when the busy period does.
        presence.StatusUntil = until;
    }

    public async Task SetBlockedAsync (DialogsUser user, long userId, bool blocked, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);

		// Non-positive ids and the caller's own id are both refused with the same message.
		if (userId <= 0 || userId == user.Id) {
			throw DialogsException.BadRequest ("Нельзя заблокировать себя");
		}

		await _people.SetBlockedAsync (user.Id, userId, blocked, cancellationToken).ConfigureAwait (false);
		await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
	}

	public Task<IReadOnlyList<long>> GetBlockedAsync (DialogsUser user, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		return _people.GetBlockedAsync (user.Id, cancellationToken);
	}

	/// <summary>
	/// Symmetric check with no caller validation: true if either user has blocked the other.
	/// </summary>
	public Task<bool> IsBlockedEitherAsync (long userA, long userB, CancellationToken cancellationToken)
	{
		return _people.IsBlockedEitherAsync (userA, userB, cancellationToken);
	}

	public async Task<IReadOnlyList<FolderDto>> GetFoldersAsync (DialogsUser user, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		return (await _people.GetFoldersAsync (user.Id, cancellationToken).ConfigureAwait (false)).Select (ToDto).ToList ();
	}

	public async Task<FolderDto> CreateFolderAsync (DialogsUser user, FolderRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);

		var existing = await _people.GetFoldersAsync (user.Id, cancellationToken).ConfigureAwait (false);
		// Counts folders already stored; with 20 existing, a 21st is refused before any validation
		// of the request.
		if (existing.Count >= MaxFolders) {
			throw DialogsException.BadRequest ($"Не больше {MaxFolders} папок");
		}

		// Id 0 marks a new row; ToRow validates and may throw before anything is written, and the
		// stored row comes back from the repository.
		var row = await _people.InsertFolderAsync (ToRow (user.Id, 0, request), cancellationToken).ConfigureAwait (false);
		await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
		return ToDto (row);
	}

	public async Task<FolderDto> UpdateFolderAsync (DialogsUser user, long id, FolderRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);

		var row = ToRow (user.Id, id, request);
		// A false result from the repository is reported as not found.
		if (!await _people.UpdateFolderAsync (row, cancellationToken).ConfigureAwait (false)) {
			throw DialogsException.NotFound ("Папка не найдена");
		}

		await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
		// Re-reads the list so the returned folder carries its stored Position, which the request
		// does not supply.
		return (await GetFoldersAsync (user, cancellationToken).ConfigureAwait (false)).First (f => f.Id == id);
	}

	public async Task DeleteFolderAsync (DialogsUser user, long id, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);

		if (!await _people.DeleteFolderAsync (id, user.Id, cancellationToken).ConfigureAwait (false)) {
			throw DialogsException.NotFound ("Папка не найдена");
		}

		await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
	}

	public async Task ReorderFoldersAsync (DialogsUser user, FolderOrderRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);

		// A null request or list becomes empty; duplicates are removed keeping first occurrences,
		// then capped at 20, so [3,1,3,2] becomes [3,1,2].
		var folderIds = (request?.FolderIds ?? new List<long> ()).Distinct ().Take (MaxFolders).ToList ();
		await _people.ReorderFoldersAsync (user.Id, folderIds, cancellationToken).ConfigureAwait (false);
		await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
	}

    public async Task<UserSettingsDto> GetSettingsAsync (DialogsUser user, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);
        return ToDto (await LoadSettingsAsync (user.Id, cancellationToken).ConfigureAwait (false));
    }

    public async Task<UserSettingsDto> SaveSettingsAsync (DialogsUser user, UserSettingsDto request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);
        ArgumentNullException.ThrowIfNull (request);

        // Loading first keeps fields the request does not carry, such as the last-seen time, when
        // the row is saved back; a missing row gets defaults.
        var row = await LoadSettingsAsync (user.Id, cancellationToken).ConfigureAwait (false);
        row.DndEnabled = request.DndEnabled;
        // Out-of-range minutes are clamped, not rejected: -5 becomes 0 and 2000 becomes 1439.
        row.DndFrom = (short) Math.Clamp (request.DndFrom, 0, MinutesPerDay - 1);
        row.DndTo = (short) Math.Clamp (request.DndTo, 0, MinutesPerDay - 1);
        // For example 255 & 127 gives 127.
        row.DndDays = (short) (request.DndDays & AllDays);
        row.ShowLastSeen = request.ShowLastSeen;
        ApplyStatus (row, request.StatusText, request.StatusEmoji, request.StatusUntil);

        await _people.SaveSettingsAsync (row, cancellationToken).ConfigureAwait (false);
        await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
        return ToDto (row);
    }

    public async Task<UserSettingsDto> SetStatusAsync (DialogsUser user, UserStatusRequest? request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);

        var row = await LoadSettingsAsync (user.Id, cancellationToken).ConfigureAwait (false);
        // A null request passes null text, which ApplyStatus treats as clearing the status.
        ApplyStatus (row, request?.Text, request?.Emoji, request?.Until);

        await _people.SaveSettingsAsync (row, cancellationToken).ConfigureAwait (false);
        await PublishAsync (user.Id, cancellationToken).ConfigureAwait (false);
        return ToDto (row);
    }

    public async Task<IReadOnlyList<PresenceDto>> GetPresenceAsync (Ks24Credentials? viewer, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
    {
        // Non-positive ids are dropped, duplicates removed and the first 200 kept; the result
        // follows this order.
        var ids = (userIds ?? Array.Empty<long> ()).Where (id => id > 0).Distinct ().Take (MaxPresenceUsers).ToList ();
        var settings = (await _people.GetSettingsAsync (ids, cancellationToken).ConfigureAwait (false))
            .ToDictionary (s => s.UserId);
        var now = DateTime.UtcNow;

        // Users with no settings row get a presence carrying only their id.
        var result = ids.Select (id => ToPresence (id, settings.GetValueOrDefault (id), now)).ToList ();

        // In a SOLNOLIX meeting right now → automatic "In a meeting" status,
        // unless they set their own (a status wins over a meeting).
        var withoutStatus = result.Where (p => string.IsNullOrEmpty (p.StatusText)).Select (p => p.UserId).ToList ();
        // Skips the calendar call when every user already has a status or the list is empty.
        if (withoutStatus.Count > 0) {
            var busy = await _calendar.GetBusyUntilAsync (viewer, withoutStatus, cancellationToken).ConfigureAwait (false);
            foreach (var presence in result) {
                // Users missing from the busy map pass null and stay unchanged.
                ApplyMeeting (presence, busy.TryGetValue (presence.UserId, out var until) ? until : null);
            }
        }

        return result;
    }

    // Presence touch, rate limited per user per service instance.
    public async Task TouchAsync (long userId, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // With a touch stored at 12:00:00, a call at 12:00:45 is skipped (45 s < 60 s) and one at
        // 12:01:00 writes again.
        if (_lastTouch.TryGetValue (userId, out var last) && now - last < TouchInterval) {
            return;
        }
        _lastTouch[userId] = now;

        await _people.TouchAsync (userId, now, cancellationToken).ConfigureAwait (false);
    }

    async Task<UserSettingsRow> LoadSettingsAsync (long userId, CancellationToken cancellationToken)
    {
        var row = await _people.GetSettingsAsync (userId, cancellationToken).ConfigureAwait (false);
        if (row == null) {
            // Defaults are DND 22:00 (1320) to 08:00 (480) on all days with last seen shown; this
            // row is stored only if the caller saves it.
            row = new UserSettingsRow { UserId = userId, DndFrom = 22 * 60, DndTo = 8 * 60, DndDays = AllDays, ShowLastSeen = true };
        }
        return row;
    }

    static void ApplyStatus (UserSettingsRow row, string? text, string? emoji, DateTime? until)
    {
        // Empty or whitespace-only text clears text, emoji and end time together, ignoring the
        // emoji and until arguments.
        var t = text?.Trim ();
        if (string.IsNullOrEmpty (t)) {
            row.StatusText = null;
            row.StatusEmoji = null;
            row.StatusUntil = null;
            return;
        }

        // Long text is cut to 100 UTF-16 units, while a too-long emoji is dropped to null instead.
        row.StatusText = t.Length > MaxStatusLength ? t[..MaxStatusLength] : t;
        var e = emoji?.Trim ();
        row.StatusEmoji = string.IsNullOrEmpty (e) || e.Length > MaxEmojiLength ? null : e;
        // SpecifyKind relabels the value as UTC without converting it.
        row.StatusUntil = until is { } u ? DateTime.SpecifyKind (u, DateTimeKind.Utc) : null;
    }

    public static PresenceDto ToPresence (long userId, UserSettingsRow? settings, DateTime now)
    {
        var presence = new PresenceDto { UserId = userId };
        if (settings == null) {
            return presence;
        }

        // The stored value is treated as UTC.
        var lastSeen = settings.LastSeenAt is { } seen ? DateTime.SpecifyKind (seen, DateTimeKind.Utc) : (DateTime?) null;
        if (settings.ShowLastSeen) {
            // Last seen 80 s ago gives online; 100 s ago gives offline, though LastSeenAt is still
            // returned.
            presence.IsOnline = lastSeen != null && now - lastSeen.Value <= OnlineWindow;
            presence.LastSeenAt = lastSeen;
        } else {
            // With last seen hidden, only the coarse flag is set: two days ago gives true, four
            // days gives false, and IsOnline stays false.
            presence.LastSeenRecently = lastSeen != null && now - lastSeen.Value <= RecentlyWindow;
        }

        // A status whose end time has passed is omitted; one with no end time lasts until cleared.
        if (!string.IsNullOrEmpty (settings.StatusText) && (settings.StatusUntil == null || settings.StatusUntil.Value > now)) {
            presence.StatusText = settings.StatusText;
            presence.StatusEmoji = settings.StatusEmoji;
            presence.StatusUntil = settings.StatusUntil is { } until ? DateTime.SpecifyKind (until, DateTimeKind.Utc) : null;
        }

        return presence;
    }

    static FolderRow ToRow (long userId, long id, FolderRequest request)
    {
        ArgumentNullException.ThrowIfNull (request);

        var title = request.Title?.Trim ();
        // After trimming, the title must be 1 to 64 characters.
        if (string.IsNullOrEmpty (title) || title.Length > MaxTitleLength) {
            throw DialogsException.BadRequest ($"Название папки — от 1 до {MaxTitleLength} символов");
        }

        var emoji = request.Emoji?.Trim ();
        // Non-positive chat ids are dropped, duplicates removed, and at most 500 kept.
        var chatIds = (request.ChatIds ?? new List<long> ()).Where (c => c > 0).Distinct ().Take (MaxFolderChats).ToArray ();
        // A folder must select something: at least one explicit chat or one chat kind.
        if (chatIds.Length == 0 && !request.IncludeDirect && !request.IncludeGroups && !request.IncludeChannels) {
            throw DialogsException.BadRequest ("Добавьте в папку чаты или виды чатов");
        }

        return new FolderRow {
            Id = id,
            UserId = userId,
            Title = title,
            Emoji = string.IsNullOrEmpty (emoji) || emoji.Length > MaxEmojiLength ? null : emoji,
            IncludeDirect = request.IncludeDirect,
            IncludeGroups = request.IncludeGroups,
            IncludeChannels = request.IncludeChannels,
            OnlyUnread = request.OnlyUnread,
            ExcludeMuted = request.ExcludeMuted,
            ChatIds = chatIds,
        };
    }

    /// <summary>
    /// A null chat id array becomes an empty list.
    /// </summary>
    static FolderDto ToDto (FolderRow row)
    {
        return new FolderDto {
            Id = row.Id,
            Title = row.Title,
            Emoji = row.Emoji,
            Position = row.Position,
            IncludeDirect = row.IncludeDirect,
            IncludeGroups = row.IncludeGroups,
            IncludeChannels = row.IncludeChannels,
            OnlyUnread = row.OnlyUnread,
            ExcludeMuted = row.ExcludeMuted,
            ChatIds = (row.ChatIds ?? Array.Empty<long> ()).ToList (),
        };
    }

    static UserSettingsDto ToDto (UserSettingsRow row)
    {
        // Expiry is checked against the clock at mapping time, so a status saved with a past end
        // time is stored but returned as null.
        var hasStatus = !string.IsNullOrEmpty (row.StatusText) && (row.StatusUntil == null || row.StatusUntil.Value > DateTime.UtcNow);
        return new UserSettingsDto {
            DndEnabled = row.DndEnabled,
            DndFrom = row.DndFrom,
            DndTo = row.DndTo,
            DndDays = row.DndDays,
            StatusText = hasStatus ? row.StatusText : null,
            StatusEmoji = hasStatus ? row.StatusEmoji : null,
            StatusUntil = hasStatus && row.StatusUntil is { } until ? DateTime.SpecifyKind (until, DateTimeKind.Utc) : null,
            ShowLastSeen = row.ShowLastSeen,
        };
    }

	/// <summary>
	/// The event names only the type and the actor, not what changed, so listeners have to reload
	/// what they need.
	/// </summary>
	Task PublishAsync (long userId, CancellationToken cancellationToken)
	{
		return _events.PublishAsync (new DialogEvent {
			Type = "settings.updated",
			ActorId = userId,
		}, cancellationToken);
	}
}
