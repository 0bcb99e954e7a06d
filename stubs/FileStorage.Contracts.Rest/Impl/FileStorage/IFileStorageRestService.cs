// Stand-in for FileStorage.Contracts.Rest: client of the remote file store keyed by id.
using System.IO;

namespace FileStorage.Contracts.Rest.Impl.FileStorage
{
    public interface IFileStorageRestService
    {
        string GetIdByExternal(string externalId);

        bool Delete(string id, string storageName);

        void SaveBytes(string externalId, string storageName, Stream stream, string uid);

        void WriteToStream(string id, string storageName, Stream target);

        bool Exists(string externalId, string storageName);

        long GetSize(string externalId, string storageName);

        /// <summary>Null when the service has no such file.</summary>
        byte[] GetBytes(string externalId, long offset, int count, string storageName);
    }
}
