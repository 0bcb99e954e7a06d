/*
 * Describes one stored version of a file.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public sealed class DocumentVersion
    {
        public long Id { get; set; }

        public long FileId { get; set; }

        /// <summary>
        /// Computed rather than stored: FileId 7 with CurrentFileId 7 gives true, and with
        /// CurrentFileId 8 gives false.
        /// </summary>
        public bool IsCurrent => CurrentFileId == FileId;

        public long Size { get; set; }

        public long OwnerId { get; set; }

        public DateTime Date { get; set; }

        public long CurrentFileId { get; set; }
    }
}
