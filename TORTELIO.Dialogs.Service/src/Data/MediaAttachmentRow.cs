/*
 * Holds one media attachment record tying a stored file to a message and its author, with nullable
 * duration, width, height, waveform and document id.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MediaAttachmentRow
{
	public long Id { get; set; }
	public long MessageId { get; set; }
	public long FileId { get; set; }
	public string Name { get; set; }
	public long Size { get; set; }
	public string MimeType { get; set; }
	public short Kind { get; set; }
	public int? DurationMs { get; set; }
	public int? Width { get; set; }
	public int? Height { get; set; }
	public string? Waveform { get; set; }
	public long? DocumentId { get; set; }
	public string ReadUid { get; set; }
	public long AuthorId { get; set; }

	public DateTime CreatedAt { get; set; }
}
