/*
 * Describes a file attached to an entity inside a project: the file and owner ids, hash, MIME
 * type, size and name.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectAttachment
    {
        public long Id { get; set; }

        public long FileId { get; set; }

        public long OwnerId { get; set; }

        public string Hash { get; set; }

        public string MimeType { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// EntityId only has meaning together with EntityType, which tells which kind of record it
        /// points to.
        /// </summary>
        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public string Name { get; set; }

        public DateTime? Timestamp { get; set; }

        public long ProjectId { get; set; }
    }
}
