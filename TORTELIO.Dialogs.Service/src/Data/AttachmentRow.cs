/*
 * Holds one message attachment as a flat record: the message, chat and file it belongs to, its
 * name, size and MIME type, a numeric kind, optional media data such as duration, dimensions and
 * waveform, an optional document id and two file UIDs.
 */
namespace TORTELIO.Dialogs.Service.Data
{
	// Запись вложения сообщения.
	public sealed class AttachmentRow
	{
		public long MessageId { get; set; }

		public long ChatId { get; set; }

		public long FileId { get; set; }

		public string Name { get; set; }

		public long Size { get; set; }

		public string MimeType { get; set; }

		public short Kind { get; set; }

		public int? DurationMs { get; set; }

		public int? Width { get; set; }

		public int? Height { get; set; }

		public string Waveform { get; set; }

		public long? DocumentId { get; set; }

		// UUID-ссылка на чтение файла.
		public string ReadUid { get; set; }

		// UUID для правки/удаления файла.
		public string EditUid { get; set; }
	}
}
