/*
 * Mutable row for one page version snapshot. It repeats many PageEntity display and flag fields,
 * including title, icon, cover, content, path, font and the public, locked and deleted flags.
 * These sit next to version data: VersionNo, a source version id, the author, a comment and a
 * label.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Immutable snapshot row of a page version.
    /// </summary>
    public sealed class PageVersionEntity
    {
        public Guid Id { get; set; }
        public Guid PageId { get; set; }
        public int VersionNo { get; set; }
        /// <summary>
        /// Version action name (see PageVersionAction).
        /// </summary>
        public string ActionType { get; set; }
        public Guid? SourceVersionId { get; set; }
        public DateTime CreatedAt { get; set; }
        public long? CreatedBy { get; set; }
        public string Comment { get; set; }
        public string Label { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public string CoverPictureUrl { get; set; }
        public int? VerticalPosition { get; set; }
        public JObject Content { get; set; }
        /// <summary>
        /// ContentBytes and SnapshotBytes are int values, so a size above int.MaxValue, about 2 GB,
        /// cannot be stored here.
        /// </summary>
        public int ContentBytes { get; set; }
        public int SnapshotBytes { get; set; }
        /// <summary>
        /// Checksum is a plain string, and this class neither computes nor checks it.
        /// </summary>
        public string Checksum { get; set; }
        public string Path { get; set; }
        public string Font { get; set; }
        public bool SmallText { get; set; }
        public bool FullWidth { get; set; }
        public bool Lock { get; set; }
        public bool IsPublic { get; set; }
        public bool HasChildren { get; set; }
        public bool IsCrypted { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public long? DeletedBy { get; set; }
    }
}
