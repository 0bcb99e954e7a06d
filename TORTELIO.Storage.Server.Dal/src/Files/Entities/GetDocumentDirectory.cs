/*
 * Optional filters for finding directories by id, type, name pattern, name or parent. It has
 * recursion, delete, children-only and ids-only switches, paging, and User from
 * GetWithAccessRights.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class GetDocumentDirectory : GetWithAccessRights
    {
        public long[] Ids { get; set; }
        public DirectoryType? Type { get; set; }
        public bool IsRecursive { get; set; }
        public bool IsDelete { get; set; }
        public bool OnlyChildren { get; set; }
        public bool OnlyIds { get; set; }
        public string Like { get; set; }
        public string Name { get; set; }
        public long? ParentId { get; set; }
        /// <summary>
        /// A nullable bool, so null applies no rights filter, unlike true and false.
        /// </summary>
        public bool? HasNotRights { get; set; }
        public int? Size { get; set; }
        /// <summary>
        /// Size and Offset are int? here, while GetDocument uses long?.
        /// </summary>
        public int? Offset { get; set; }
    }
}
