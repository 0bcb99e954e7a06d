/*
 * Associates a user id with one role's id, name and integer type.
 */
namespace TORTELIO.Storage.Server.Dal.Profile.Entities
{
    public class RolesContainer
    {
        public long UserId { get; set; }
        public string Name { get; set; }
        public long Id { get; set; }
        public int RoleType { get; set; }
    }
}
