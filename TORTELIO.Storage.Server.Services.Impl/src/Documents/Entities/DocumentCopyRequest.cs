/*
 * Carries a copy request: document ids, acting user and device, an optional new name and an
 * optional target directory id.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentCopyRequest
    {
        public List<long> Ids { get; set; }
        public User User { get; set; }
        public Device Device { get; set; }
        public string Name { get; set; }
        public long? DirectoryId { get; set; }
    }
}
