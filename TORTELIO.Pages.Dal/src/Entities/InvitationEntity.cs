/*
 * Mutable row for one workspace invitation: the invitee's email and optional names, a role string,
 * a token, and creation and expiry times that are both non-nullable.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Pending invitation row.
    /// </summary>
    public sealed class InvitationEntity
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public Guid WorkspaceId { get; set; }
        public string Token { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
    }
}
