/*
 * Records one exported access grant on an entity, with a FileShare level, an optional password
 * hash and a nullable expiry beside a required Timestamp.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public sealed class ExportedFileRight
    {
        public int TenantId { get; set; }

        public long EntityId { get; set; }

        public int EntityType { get; set; }

        public string Subject { get; set; }

        public string Owner { get; set; }

        public FileShare Security { get; set; }

        public string PasswordHash { get; set; }

        public DateTime? ExpDate { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
