/*
 * Mutable row for a user's page shortcut within a workspace: user, page and workspace ids, an
 * optional ParentPageId, an integer Order, an optional creator id and a creation time.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Per-user pinned "favourite" page, scoped to a workspace.
    /// </summary>
    public sealed class UserPageShortcutEntity
    {
        public Guid Id { get; set; }
        public long UserId { get; set; }
        public Guid PageId { get; set; }
        public Guid WorkspaceId { get; set; }
        public Guid? ParentPageId { get; set; }
        public int Order { get; set; }
        public long? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
