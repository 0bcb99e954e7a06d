namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>
    /// Workspace role names.
    /// </summary>
    public enum WorkspaceRoleName
    {
        /// <summary>
        /// Stored by name; ROLE_ADMIN here is distinct from RoleName.ROLE_ADMIN.
        /// </summary>
        ROLE_OWNER,
        ROLE_PARTICIPANT,
        ROLE_GUEST,
        ROLE_ADMIN
    }
}
