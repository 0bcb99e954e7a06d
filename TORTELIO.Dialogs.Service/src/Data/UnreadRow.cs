/*
 * Holds one unread summary row per chat for a user: the counts, the last message and whether a
 * mention is present.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class UnreadRow
{
	public long ChatId { get; set; }

	/// <summary>
	/// This is a short, not the ChatType enum. Values 1 to 4 match that enum.
	/// </summary>
	public short ChatType { get; set; }

	public string Title { get; set; }

	public bool IsMuted { get; set; }

	public int Count { get; set; }

	public long LastMessageId { get; set; }

	public long LastAuthorId { get; set; }

	public string LastText { get; set; }

	public bool HasMention { get; set; }
}
