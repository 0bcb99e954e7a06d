/*
 * Mutable row pinning one form for a user within a workspace, with an integer Order for placement,
 * an optional creator id and a creation time.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>Per-workspace pinned forms.</summary>
    public sealed class UserFormShortcutEntity
    {
        public Guid Id { get; set; }
        public long UserId { get; set; }
        public Guid FormId { get; set; }
        public Guid WorkspaceId { get; set; }
        public int Order { get; set; }
        public long? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
