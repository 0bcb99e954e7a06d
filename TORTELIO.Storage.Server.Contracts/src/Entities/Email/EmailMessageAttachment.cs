using System.IO;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	/// <summary>
	/// Вложение
	/// </summary>
	public sealed class EmailMessageAttachment
	{
		/// <summary>
		/// Gets or sets the identifier эта сущность привязана к Document\File
		/// Необходимо для обратной совместимости TORTELIO
		/// </summary>
		/// <value>The identifier.</value>
		public long Id { get; set; }

		/// <summary>
		/// Hash kept with the attachment.
		/// </summary>
		public string Hash { get; set; }

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public long MessageId { get; set; }

		/// <summary>
		/// Gets or sets the owner.
		/// </summary>
		/// <value>The owner.</value>
		public long OwnerId { get; set; }

		/// <summary>
		/// Gets or sets the file.
		/// </summary>
		/// <value>The file.</value>
		public long? FileId { get; set; }

		/// <summary>
		/// May be null for inline body parts.
		/// </summary>
		public string FileName { get; set; }

		public string MimeType { get; set; }

		public long Size { get; set; }

		/// <summary>
		/// Stream or Base64 holds the content; this class does not keep the two in step.
		/// </summary>
		public Stream Stream { get; set; }

		public string Base64 { get; set; }

		/// <summary>
		/// Content-Id
		/// </summary>
		/// <value>The cid.</value>
		public string Cid { get; set; }

		/// <summary>
		/// Gets or sets the type of the content. Выглядит как-то так:
		///   application/octet-stream;
		///   name="Adobe_Premiere_Pro_CC_2014.torrent"
		/// </summary>
		/// <value>The type of the content.</value>
		public string ContentType { get; set; }

		/// <summary>
		/// Часть тела письма, вложена.Чаще всего это <see cref="FileName"/> = null;
		/// отображается вместе в тексом а не вложением
		/// </summary>
		/// <value><c>true</c> if this instance is body part; otherwise, <c>false</c>.</value>
		public bool IsBodyPart { get; set; }
	}
}
