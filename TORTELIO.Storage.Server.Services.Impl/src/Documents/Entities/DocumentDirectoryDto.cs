/*
 * Carries the full set of values for writing a directory. These are its id, parent, optional
 * pattern, owner and customer ids, display fields, type, optional icon, colour and author,
 * attached role and user ids, and a notification flag.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentDirectoryDto
    {
        public long Id { get; set; }

        /// <summary>
        /// Unlike the data model, ParentId here is a non-nullable long, so an unset parent reads as
        /// 0.
        /// </summary>
        public long ParentId { get; set; }

        public long? PatternId { get; set; }

        public long OwnerId { get; set; }

        public int CustomerId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        /// <summary>
        /// Order defaults to 0, and IconId, Color and AuthorId to null, when not set.
        /// </summary>
        public int Order { get; set; } = 0;
        public DirectoryType Type { get; set; }
        public long? IconId { get; set; } = null;
        public string Color { get; set; } = null;
        public List<long> RoleIds { get; set; }
        public List<long> UserIds { get; set; }
        public bool SendNotification { get; set; }
        public long? AuthorId { get; set; } = null;
    }
}
