/*
 * Declares byte-range reads, existence checks, id lookups, size queries and saves against a file
 * storage, addressed by string ids and a storage name.
 */
using System.IO;

namespace TORTELIO.Storage.Server.Services.FileStorages
{
    public interface IFileStorageApiProxy
    {
        /// <summary>
        /// offset is a long while size is an int, so a read can start beyond 2 GB but returns at
        /// most an int-sized array.
        /// </summary>
        byte[] GetBytes(string id, long offset, int size, string name);

        byte[] GetBytes(string id, long offset, int size);

        bool IsExists(string id, string storageName);

        string GetExternalId(string id, string storageName);

        string Save(string id, Stream file, string storageName);

        string GetId(string id);

        int GetSize(string id, string storageName);
    }
}
