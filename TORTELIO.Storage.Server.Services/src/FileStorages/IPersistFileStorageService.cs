/*
 * Declares storing, reading, streaming and deleting files by string id. Every member except GetId
 * takes an optional storageName that defaults to null.
 */
using System.IO;

namespace TORTELIO.Storage.Server.Services.FileStorages
{
    public interface IPersistFileStorageService
    {
        string SaveByInternalId(string internalId, Stream file, string storageName = null);

        string Save(string externalId, Stream file, string storageName = null);

        byte[] Get(string externalId, string storageName = null);

        Stream GetStream(string externalId, string storageName = null);

        string GetId(string internalId);

        bool Delete(string externalId, string storageName = null);
    }

    /// <summary>
    /// Extends the base contract with two existence checks, IsExists and IsExistsOld, both by
    /// fileId.
    /// </summary>
    public interface IPersistFileStorageServiceS3 : IPersistFileStorageService
    {
        bool IsExistsOld(string fileId, string storageName = null);

        bool IsExists(string fileId, string storageName = null);
    }
}
