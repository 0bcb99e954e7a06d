/*
 * Optional filters for finding documents by id, directory, file ids, directory type, name pattern,
 * owner, MIME type or extension. It adds paging and sorting and inherits User from
 * GetWithAccessRights.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class GetDocument : GetWithAccessRights
    {
        public long? Id { get; set; }
        public long? DirectoryId { get; set; }
        public long[] DirectoryIds { get; set; }
        public long[] FileIds { get; set; }
        public DirectoryType? DirectoryType { get; set; }
        public string Like { get; set; }
        /// <summary>
        /// Offset and Size are long? here, while GetDocumentDirectory uses int?.
        /// </summary>
        public long? Offset { get; set; }
        public long? Size { get; set; }
        public long? OwnerId { get; set; }
        /// <summary>
        /// Sorting is free-form: an int order and the field name as a string.
        /// </summary>
        public int? SortOrder { get; set; }
        public string SortField { get; set; }
        public string MimeType { get; set; }
        public string Extension { get; set; }
    }
}
