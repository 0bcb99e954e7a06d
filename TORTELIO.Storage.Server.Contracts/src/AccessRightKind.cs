/*
 * Access right kind with two values: Role is 0 and User is 1.
 */
namespace TORTELIO.Storage.Server.Contracts
{
    public enum AccessRightKind
    {
        Role,

        User,
    }
}
