/*
 * Describes a directory in short form, with nullable parent, owner and author ids.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class DirectoryShortParent
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long? ParentId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuthorId { get; set; }
        
        public DirectoryType Type { get; set; }
        
        /// <summary>
        /// Self-typed link, so ancestors can form a chain up from this node.
        /// </summary>
        public DirectoryShortParent Parent { get; set; }
    }
}
