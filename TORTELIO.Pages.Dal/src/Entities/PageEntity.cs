/*
 * Mutable row for one page: display fields, a JObject content tree, its place in the page tree
 * through ParentPageId and Order, soft-delete and archive timestamps, and public, encrypted and
 * locked flags. The archive fields let a page record the branch root it was archived under and,
 * once detached, the parent and position it came from. VersionSeq is a non-nullable int counter.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Page row.
    /// </summary>
    public sealed class PageEntity
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public string CoverPictureUrl { get; set; }
        /// <summary>
        /// Content is a Newtonsoft JObject with no initializer, so it is null until assigned.
        /// </summary>
        public JObject Content { get; set; }
        public string Path { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public Guid? WorkspaceId { get; set; }
        public int? VerticalPosition { get; set; }
        public string Reference { get; set; }
        public string Font { get; set; }
        public bool SmallText { get; set; }
        public bool FullWidth { get; set; }
        public bool Lock { get; set; }
        public Guid? ParentPageId { get; set; }
        public int Order { get; set; }
        public int VersionSeq { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime? ArchivedAt { get; set; }
        public long? ArchivedBy { get; set; }
        /// <summary>
        /// Stable archive branch root.
        /// </summary>
        public Guid? ArchiveScopeId { get; set; }
        /// <summary>
        /// Original parent of a detached archive page.
        /// </summary>
        public Guid? DetachedParentPageId { get; set; }
        /// <summary>
        /// Original position beside DetachedParentPageId.
        /// </summary>
        public int? DetachedParentOrder { get; set; }
        public bool IsPublic { get; set; }
        public bool IsCrypted { get; set; }
        /// <summary>
        /// HasChildren is a stored flag beside ParentPageId; this class does not compute it from
        /// other rows.
        /// </summary>
        public bool HasChildren { get; set; }
        /// <summary>
        /// IsDeleted sits beside the nullable DeletedAt, and this class keeps no link between the
        /// flag and the timestamp.
        /// </summary>
        public bool IsDeleted { get; set; }
        public string ShortUrl { get; set; }
        public string PublicLang { get; set; }
    }
}
