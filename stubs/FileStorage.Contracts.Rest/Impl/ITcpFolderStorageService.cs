// Stand-in for FileStorage.Contracts.Rest: the TCP client of the remote folder-structured file
// store. Nothing calls a member of it; only the type is held.
namespace FileStorage.Contracts.Rest.Impl
{
    public interface ITcpFolderStorageService
    {
    }
}
