/*
 * Holds one stored message with its author, kind, text, reply and thread links, thread reply
 * count, timestamps, and nullable forward source and bot name.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MessageRow
{
	public long Id { get; set; }
	public long ChatId { get; set; }
	public long AuthorId { get; set; }
	public short Kind { get; set; }
	public string? Text { get; set; }
	public long? ReplyToId { get; set; }
	public long? ThreadRootId { get; set; }
	public int ThreadReplyCount { get; set; }
	public DateTime? LastThreadReplyAt { get; set; }
	public bool HasAttachments { get; set; }
	public DateTime CreatedAt { get; set; }
	public DateTime? EditedAt { get; set; }
	public DateTime? DeletedAt { get; set; }
	public long? ForwardedFromAuthorId { get; set; }
	public long? ForwardedFromChatId { get; set; }
	public string? BotName { get; set; }
}
