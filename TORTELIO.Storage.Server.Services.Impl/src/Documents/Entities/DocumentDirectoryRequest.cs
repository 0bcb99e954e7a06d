/*
 * Describes a paged query for document directories, narrowed by id, type, text pattern, MIME type
 * or extension, and carrying the acting user, device, access link and requested path.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Services.Impl.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentDirectoryRequest: PagingRequestBase
    {
        /// <summary>
        /// Marked obsolete in favour of Id; the false flag makes using it a compiler warning rather
        /// than an error.
        /// </summary>
        [System.Obsolete("Use id", false)]
        public List<long> Ids { get; set; }

        public long? Id { get; set; }

        public User User { get; set; }

        public bool Recursive { get; set; }

        public DirectoryType? Type { get; set; }

        public string Like { get; set; }

        public string MimeType { get; set; }

        public string Extension { get; set; }

        public LinkItem AccessByLink { get; set; }

        public bool IsProcessingAction { get; set; }

        public List<string> RequestedPath { get; set; }

        public Device Device { get; set; }
    }
}
