/*
 * Holds a document's field values for a delete action: ids, hash, name, dates, type, size, MIME
 * types and related file ids. Nullable members stay null when no value was set.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DeleteDocumentUserActionJson : UserActionJsonBase
    {
        public long Id { get; set; } = 0;

        public long FileId { get; set; } = 0;

        public string Hash { get; set; } = null;

        public string Name { get; set; } = null;

        public string Description { get; set; } = null;

        public long DirectoryId { get; set; } = 0;

        public DateTime? Timestamp { get; set; } = null;

        public DateTime? Date { get; set; } = null;

        /// <summary>
        /// Status is a plain int defaulting to 0, while Type below has no initializer and so starts
        /// at the DocumentType default value.
        /// </summary>
        public int Status { get; set; } = 0;

        public DocumentType Type { get; set; }

        /// <summary>
        /// Favorite and Read are nullable longs rather than booleans, and null means no value was
        /// assigned.
        /// </summary>
        public long? Favorite { get; set; } = null;

        public long? Read { get; set; } = null;

        /// <summary>
        /// Size defaults to 0, so an empty document and an unset size look the same.
        /// </summary>
        public long Size { get; set; } = 0;

        public long? OwnerId { get; set; } = null;

        public string MimeType { get; set; } = null;

        /// <summary>
        /// OriginalMimeType, OriginalFileId, PreviewFileId and OfflineFileId are separate from
        /// MimeType and FileId. The file ids stay null when absent.
        /// </summary>
        public string OriginalMimeType { get; set; } = null;

        public long? OriginalFileId { get; set; } = null;

        public long? PreviewFileId { get; set; } = null;

        public long? OfflineFileId { get; set; } = null;

        public string DirectoryName { get; set; } = null;
    }
}
