/*
 * Describes a stored document: its file ids, owner and author, name and description, directory and
 * path, dates, status and type, per-user favourite and read flags, size, MIME types, sharing flag
 * and access type.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentDataModel
    {
        public long Id { get; set; }

        public long FileId { get; set; }

        /// <summary>
        /// Only FileId is required; the original, preview and offline file ids are nullable, so a
        /// document may have none of them.
        /// </summary>
        public long? OriginalFileId { get; set; }

        public long? PreviewFileId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuthorId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long DirectoryId { get; set; }

        public System.DateTime? Timestamp { get; set; }

        public System.DateTime? Date { get; set; }

        /// <value>
        /// Document status. See <see cref="Contracts.Entities.DocumentStatus"/>.
        /// </value>
        public Contracts.Entities.DocumentStatus Status { get; set; }

        public Contracts.Entities.DocumentType Type { get; set; }

        public bool IsFavorite { get; set; }

        public bool IsRead { get; set; }

        public long Size { get; set; }

        public string MimeType { get; set; }

        /// <summary>
        /// Keeping OriginalMimeType beside MimeType lets the current and original formats differ.
        /// </summary>
        public string OriginalMimeType { get; set; }

        public long? OfflineFileId { get; set; }

        public Dal.Files.Entities.DirectoryShortParent Path { get; set; }

        public bool IsShared { get; set; }

        public Contracts.AccessType AccessType { get; set; }
    }
}
