/*
 * Carries the input for creating a document directory under a parent: name, description, colour,
 * order, type, optional icon, the attached role and user ids, and a notification flag.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class AddDocumentDirectoryRequest
    {
        public long ParentId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Color { get; set; }

        /// <summary>
        /// Order defaults to 0 and IconId to null when the caller leaves them unset.
        /// </summary>
        public int Order { get; set; } = 0;

        public DirectoryType Type { get; set; }

        public long? IconId { get; set; } = null;
        public List<long> RoleIds { get; set; }
        public List<long> UserIds { get; set; }
        public bool SendNotification { get; set; }
    }
}
