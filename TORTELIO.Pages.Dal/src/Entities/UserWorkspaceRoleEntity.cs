using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Workspace membership. Role is the enum name.
    /// </summary>
    public sealed class UserWorkspaceRoleEntity
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public Guid WorkspaceId { get; set; }
        /// <summary>
        /// Holds a WorkspaceRoleName name.
        /// </summary>
        public string Role { get; set; }
    }
}
