/*
 * Holds a user's do-not-disturb window, status text and emoji with an optional expiry, and
 * last-seen visibility and time.
 */
using System;

namespace TORTELIO.Dialogs.Service.Data;

public sealed class UserSettingsRow
{
	public long UserId { get; set; }

	public bool DndEnabled { get; set; }

	/// <summary>
	/// DndFrom, DndTo and DndDays are all shorts.
	/// </summary>
	public short DndFrom { get; set; }

	public short DndTo { get; set; }

	public short DndDays { get; set; }

	public string StatusText { get; set; }

	public string StatusEmoji { get; set; }

	/// <summary>
	/// A null StatusUntil and a null LastSeenAt are allowed, since both fields are nullable.
	/// </summary>
	public DateTime? StatusUntil { get; set; }

	public bool ShowLastSeen { get; set; }

	public DateTime? LastSeenAt { get; set; }
}
