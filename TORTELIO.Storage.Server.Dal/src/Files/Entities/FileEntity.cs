/*
 * Stored file record: name, MIME type, size, description, owner, optional timestamp, int access
 * modifier, external id, status, optional directory and extra data in Json.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public class FileEntity
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string MimeType { get; set; }

        public string Json { get; set; }

        public long Size { get; set; }

        public string Description { get; set; }

        public long OwnerId { get; set; }

        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// A plain int here, not an enum.
        /// </summary>
        public int AccessModifier { get; set; }

        public string ExternalId { get; set; }

        public FileStatus Status { get; set; }

        /// <summary>
        /// Nullable, so a file can exist without a parent directory.
        /// </summary>
        public long? DirectoryId { get; set; }
    }
}
