/*
 * Builds S3 keys from a directory id and a file id and maps save, read, move, existence and delete
 * onto the base operations. Writes always go to the hashed key under the storage name; reads fall
 * back to the plain directory/file key, and moves and deletes also cover it. Every writing method
 * returns GetId(fileId), which depends only on the file id.
 */
using System.IO;
using FileStorage.Contracts.Rest.Impl.FileStorage;
using TORTELIO.Storage.Server.Contracts.FileStorages;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Files by directory and file id in S3, under "storage name/hashed directory id/hashed file
    /// id" as the local store keeps them; files stored before lie under "directory id/file id" and
    /// are still read, moved and deleted there.
    /// </summary>
    public sealed class S3PersistFolderStorageService : S3PersistBase, IPersistFolderStorageServiceS3
    {
        public S3PersistFolderStorageService(IS3Settings settings) : base(settings)
        {
        }

        private string GetKey(long directoryId, long fileId, string storageName)
        {
            // Example: directory 7 and file 9 give <storage>/<SHA-1 of "7">/<SHA-1 of "9">, where
            // a null storage name uses FileStorageConsts.Default.
            return $"{storageName ?? FileStorageConsts.Default}/{GetId(directoryId)}/{GetId(fileId)}";
        }

        private static string GetOldKey(long directoryId, long fileId)
        {
            return $"{directoryId}/{fileId}";
        }

        public string GetId(long internalId)
        {
            return StringHelper.GetSha1Hash(internalId.ToString());
        }

        public string Move(long directoryId, long toDirectoryId, long fileId, string storageName = null)
        {
            // The hashed source key is used when it exists; otherwise the plain key is used
            // without checking it. A missing source makes the copy fail before anything is
            // removed. The target is always the hashed key, so a moved old file ends up in the new
            // layout.
            var from = IsExists(directoryId, fileId, storageName) ? GetKey(directoryId, fileId, storageName) : GetOldKey(directoryId, fileId);
            Copy(from, GetKey(toDirectoryId, fileId, storageName));
            // Removal comes only after a successful copy, so a failed copy leaves the source in
            // place.
            Remove(from);
            // The returned id does not depend on the directory, so it stays the same across the
            // move.
            return GetId(fileId);
        }

        public string Save(long directoryId, long fileId, Stream stream, string storageName = null)
        {
            // This overload leaves the stream open for the caller.
            return Save(directoryId, fileId, stream, storageName, false);
        }

        public string Save(long directoryId, long fileId, Stream fileStream, string storageName, bool dispose)
        {
            Put(GetKey(directoryId, fileId, storageName), fileStream);
            if (dispose)
            {
                // The stream is disposed only after the upload has finished.
                fileStream.Dispose();
            }

            return GetId(fileId);
        }

        public byte[] Get(long directoryId, long fileId, string storageName = null)
        {
            // The cast holds because Read yields a MemoryStream or null.
            using (var stream = (MemoryStream)GetStream(directoryId, fileId, storageName))
            {
                return stream?.ToArray();
            }
        }

        public Stream GetStream(long directoryId, long fileId, string storageName = null)
        {
            // The plain key is read only when the hashed key has no object.
            return Read(GetKey(directoryId, fileId, storageName)) ?? Read(GetOldKey(directoryId, fileId));
        }

        public bool IsExists(long directoryId, long fileId, string storageName = null)
        {
            return Exists(GetKey(directoryId, fileId, storageName));
        }

        public bool IsExistsOld(long directoryId, long fileId, string storageName = null)
        {
            return Exists(GetOldKey(directoryId, fileId));
        }

        public bool Delete(long directoryId, long fileId, string storageName = null)
        {
            // Both layouts are removed, and true is returned whether or not either existed.
            Remove(GetKey(directoryId, fileId, storageName));
            Remove(GetOldKey(directoryId, fileId));
            return true;
        }
    }
}
