/*
 * Records an access grant on a file from a sender to a recipient, with an integer type and an
 * optional timestamp.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class FileAccessRights
    {
        public long Id { get; set; }

        public long FileId { get; set; }

        public long RecipientId { get; set; }

        public long SenderId { get; set; }

        public int Type { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
