// Stand-in for FileStorage.Contracts.Rest: client of the remote folder-structured file store.
using System.IO;

namespace FileStorage.Contracts.Rest.Impl
{
    public interface IFolderStorageRestService
    {
        void Move(string directoryId, string toDirectoryId, string fileId, string storageName);

        string GetIdByExternal(string externalId);

        void Write(string folderId, string fileId, string storageName, Stream stream, string uid);

        /// <summary>Null when the service has no such file.</summary>
        Stream GetStream(string directoryId, string fileId, string storageName);

        bool IsExists(string directoryId, string fileId, string storageName);

        bool Delete(string directoryId, string fileId, string storageName);

        long GetSize(string directoryId, string fileId, string storageName);
    }
}
