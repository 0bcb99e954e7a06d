namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Stored role name, never an enum number.
    /// </summary>
    public sealed class RoleEntity
    {
        /// <summary>
        /// Holds a RoleName name.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; } = default!;
    }
}
