/*
 * Describes a stored document: id, the file it points to, content hash, name, description,
 * directory, dates, status, type, size, owner and MIME type.
 */
using System;

using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentInfo
    {
        public long Id { get; set; }

        public long FileId { get; set; }

        public string Hash { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long DirectoryId { get; set; }

        /// <summary>
        /// Timestamp and Date are both nullable, so either may be absent independently.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        public DateTime? Date { get; set; }

        public int Status { get; set; }

        public DocumentType Type { get; set; }

        public long? Favorite { get; set; }

        public long? Read { get; set; }

        public long Size { get; set; }

        public long? OwnerId { get; set; }

        public string MimeType { get; set; }

        /// <summary>
        /// Original MIME type and the original, preview and offline file ids are all optional, so a
        /// document may have none of them.
        /// </summary>
        public string OriginalMimeType { get; set; }

        public long? OriginalFileId { get; set; }

        public long? PreviewFileId { get; set; }

        public long? OfflineFileId { get; set; }
    }
}
