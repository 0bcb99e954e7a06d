/*
 * Describes a stored file: id, name, status, MIME type, size, description, owner, optional
 * timestamp and access modifier.
 */
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Files.Entities
{
    public sealed class FileDataModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public Dal.Files.Entities.FileStatus Status { get; set; }

        public string MimeType { get; set; }

        public long Size { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// OwnerId is not nullable, so an unset owner reads as 0 rather than null.
        /// </summary>
        public long OwnerId { get; set; }

        public System.DateTime? Timestamp { get; set; }

        public Dal.Files.Entities.FileAccessModifier AccessModifier { get; set; }
    }
}
