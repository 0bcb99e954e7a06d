/*
 * Describes a message to send, with optional reply, thread, forward and bot fields.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class NewMessage
{
	public long ChatId { get; set; }
	public long AuthorId { get; set; }
	public short Kind { get; set; }
	public string? Text { get; set; }
	public long? ReplyToId { get; set; }
	public long? ThreadRootId { get; set; }
	public long? ForwardedFromAuthorId { get; set; }
	public long? ForwardedFromChatId { get; set; }
	public string? BotName { get; set; }

	/// <summary>
	/// Both collections start empty, so they are null only if a caller assigns null.
	/// </summary>
	public IReadOnlyList<AttachmentRow> Attachments { get; set; } = new List<AttachmentRow>();
	public IReadOnlyCollection<long> MentionIds { get; set; } = Array.Empty<long>();
}
