/*
 * Tells whether an access right is granted to a role or to a user.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum AccessRightKind
    {
        Role = 0,

        User = 1,
    }
}
