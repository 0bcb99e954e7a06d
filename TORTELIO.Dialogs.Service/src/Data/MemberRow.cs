/*
 * Holds one chat membership row: a user's role in a chat, read, delivered and cleared markers as
 * message ids, and archive, unread, mute and pin flags.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MemberRow
{
	public long ChatId { get; set; }
	public long UserId { get; set; }
	public short Role { get; set; }
	public long LastReadMessageId { get; set; }
	public bool IsArchived { get; set; }
	public bool IsMarkedUnread { get; set; }
	public long ClearedBeforeId { get; set; }
	public DateTime? MutedUntil { get; set; }
	public long LastDeliveredMessageId { get; set; }

	public bool IsMuted { get; set; }
	public bool IsPinned { get; set; }
	public DateTime JoinedAt { get; set; }
}
