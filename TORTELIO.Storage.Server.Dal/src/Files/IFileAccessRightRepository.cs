
/*
 * Declares a repository contract that has no members to implement.
 */
namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface IFileAccessRightRepository
    {
    }
}
