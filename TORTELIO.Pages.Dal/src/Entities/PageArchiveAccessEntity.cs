using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Access grant of a user to an archive branch.
    /// </summary>
    public sealed class PageArchiveAccessEntity
    {
        public long Id { get; set; }
        public Guid PageId { get; set; }
        /// <summary>
        /// Grants are tied to an archive branch root, and they match
        /// PageAccessFacts.ArchiveScopeId.
        /// </summary>
        public Guid ArchiveScopeId { get; set; }
        public long UserId { get; set; }
        /// <summary>Stored as a PageAccess name: NONE, VIEW, EDIT or FULL.</summary>
        public string AccessLevel { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
