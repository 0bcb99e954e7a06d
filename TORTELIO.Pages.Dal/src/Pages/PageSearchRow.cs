/*
 * Mutable projection of one page search hit: identity, reference, path and display fields, tree
 * position through ParentId and Order, three archive flags and the archive time.
 */
using System;

namespace TORTELIO.Pages.Dal.Pages
{
    /// <summary>
    /// Projection row of a page search result.
    /// </summary>
    public sealed class PageSearchRow
    {
        public Guid Id { get; set; }
        public string Reference { get; set; }
        public string Path { get; set; }
        public string Icon { get; set; }
        public string Title { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int Order { get; set; }
        public Guid? ParentId { get; set; }
        public bool IsPublic { get; set; }
        public bool HasChildren { get; set; }
        /// <summary>
        /// Archived, ArchivedExplicit and ArchivedInherited are independent booleans here, and this
        /// class does not derive one from the others.
        /// </summary>
        public bool Archived { get; set; }
        public bool ArchivedExplicit { get; set; }
        public bool ArchivedInherited { get; set; }
        public DateTime? ArchivedAt { get; set; }
    }
}
