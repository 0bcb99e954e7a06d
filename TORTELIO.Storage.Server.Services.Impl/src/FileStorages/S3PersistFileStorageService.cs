/*
 * Turns the external-id file store calls into base S3 operations by building keys. Writes and
 * IsExists use only the key under a storage name. GetStream falls back to the bare external id,
 * and Delete removes both keys. The id that Save returns is the one later reads and deletes take.
 */
using System.IO;
using FileStorage.Contracts.Rest.Impl.FileStorage;
using TORTELIO.Storage.Server.Contracts.FileStorages;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Files by external id in S3, under "storage name/external id" (the Default storage when none
    /// is named); files stored before storage names were used lie under the external id alone and
    /// are still read and deleted there.
    /// </summary>
    public sealed class S3PersistFileStorageService : S3PersistBase, IPersistFileStorageServiceS3
    {
        public S3PersistFileStorageService(IS3Settings settings) : base(settings)
        {
        }

        private static string GetKey(string externalId, string storageName)
        {
            // A null storage name uses FileStorageConsts.Default as the prefix, so external id abc
            // becomes <that value>/abc.
            return $"{storageName ?? FileStorageConsts.Default}/{externalId}";
        }

        public string GetId(string internalId)
        {
            // The same internal id always hashes to the same external id, so saving it twice
            // overwrites the object.
            return internalId.GetSha1Hash();
        }

        public string SaveByInternalId(string internalId, Stream file, string storageName = null)
        {
            return Save(GetId(internalId), file, storageName);
        }

        public string Save(string externalId, Stream file, string storageName = null)
        {
            Put(GetKey(externalId, storageName), file);
            // The external id is returned, not the full key.
            return externalId;
        }

        public byte[] Get(string externalId, string storageName = null)
        {
            // Read gives only a MemoryStream or null, so the cast holds, and a missing file gives
            // a null array.
            using (var stream = (MemoryStream)GetStream(externalId, storageName))
            {
                return stream?.ToArray();
            }
        }

        public Stream GetStream(string externalId, string storageName = null)
        {
            // The named-storage key is read first, and the bare id only when that key is missing.
            return Read(GetKey(externalId, storageName)) ?? Read(externalId);
        }

        public bool Delete(string externalId, string storageName = null)
        {
            // Both keys are removed, and true is returned without checking whether either one
            // existed.
            Remove(GetKey(externalId, storageName));
            Remove(externalId);
            return true;
        }

        public bool IsExists(string fileId, string storageName = null)
        {
            return Exists(GetKey(fileId, storageName));
        }

        public bool IsExistsOld(string fileId, string storageName = null)
        {
            return Exists(fileId);
        }
    }
}
