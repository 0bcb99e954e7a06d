/*
 * Holds one document directory as a tree node. The node carries its own attributes, its child
 * directories and documents, a short parent reference, sharing and access information, and
 * counters. Children is of the same type, so a single instance can carry a whole subtree.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentDirectoryDataModel
    {
        public DocumentDirectoryDataModel () { }

        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long? ParentId { get; set; }

        public long? IconId { get; set; }

        public DirectoryType Type { get; set; }

        public bool SendNotification { get; set; }

        public int Order { get; set; }

        public string Color { get; set; }

        public DateTime? Timestamp { get; set; }

        public bool IsFavorite { get; set; }

        public long? OwnerId { get; set; }

        public long? AuthorId { get; set; }

        public string OrderedBy { get; set; }

        /// <summary>
        /// Children and Documents have no initializer and stay null until filled, so readers must
        /// handle null as well as empty.
        /// </summary>
        public IEnumerable<DocumentDirectoryDataModel> Children { get; set; }

        public IEnumerable<DocumentDataModel> Documents { get; set; }

        public DirectoryShortParent Parent { get; set; }

        public bool IsShared { get; set; }

        public AccessType AccessType { get; set; }

        public Counters Counters { get; set; }

        public override string ToString ()
        {
            // Joins name, id and type with semicolons, e.g. Name Reports and Id 42 give
            // Reports;42; followed by the type's name.
            return string.Format ("{0};{1};{2}", Name, Id, Type);
        }
    }
}
