/*
 * Keeps folder files only in the local storage factory, with no remote service. Ids are the SHA-1
 * hash of the decimal id text, so a file is addressed by the hashes of its folder id and file id
 * plus the storage name, and every operation builds that address and then calls the named storage.
 */
using System;
using System.IO;
using FileStorage.Contracts.Rest.Impl;
using FileStorage.Core;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class PersistFolderStorageServiceLocal : IPersistFolderStorageService
    {
        private readonly ILocalLogger _localLogger;
        private readonly IFolderLocalStorageFactory _factory;

        public PersistFolderStorageServiceLocal(ILocalLogger localLogger, IFolderLocalStorageFactory factory)
        {
            _localLogger = localLogger;
            _factory = factory;
        }

        /// <summary>
        /// Delegates to the string overload, hashing the decimal text of the value.
        /// </summary>
        public string GetIdByExternal(long value)
        {
            return GetIdByExternal(value.ToString());
        }

        public string GetIdByExternal(string value)
        {
            return FileStorage.Contracts.Rest.Impl.FileStorage.StringHelper.GetSha1Hash(value);
        }

        /// <summary>
        /// Moves the file to the same hashed file id under the target folder; always returns an
        /// empty string.
        /// </summary>
        public string Move(long directoryId, long toDirectoryId, long fileId, string storageName = null)
        {
            var service = _factory.Get(storageName);
            var o = GetFolderStorageInfo(directoryId, fileId, storageName);
            var n = GetFolderStorageInfo(toDirectoryId, fileId, storageName);

            service.Move(o, n);
            return String.Empty;
        }

        /// <summary>
        /// Returns the hashed file id, the same value GetId(fileId) produces.
        /// </summary>
        public string Save(long directoryId, long fileId, Stream stream, string storageName = null)
        {
            var folderStorageInfo = GetFolderStorageInfo(directoryId, fileId, storageName);
            var service = _factory.Get(storageName);
            service.Save(stream, folderStorageInfo);
            return folderStorageInfo.FileId;
        }

        /// <summary>
        /// Same as in the HTTP service: a MemoryStream result is used as is, other streams are
        /// copied into a new one, and both streams are rewound after the copy.
        /// </summary>
        public byte[] Get(long directoryId, long fileId, string storageName = null)
        {
            // The source stream is disposed on exit, after ToArray has copied the bytes.
            using (var stream = GetStream(directoryId, fileId, storageName))
            {
                var result = stream as MemoryStream;

                if (result == null)
                {
                    result = new MemoryStream();
                    stream.CopyTo(result);
                }

                result.Position = 0;
                stream.Seek(0, SeekOrigin.Begin);

                return result.ToArray();
            }
        }

        public string GetId(long internalId)
        {
            return GetIdByExternal(internalId.ToString());
        }

        public Stream GetStream(long directoryId, long fileId, string storageName = null)
        {
            return _factory.Get(storageName).GetStream(GetFolderStorageInfo(directoryId, fileId, storageName));
        }

        public bool IsExists(long directoryId, long fileId, string storageName = null)
        {
            return _factory.Get(storageName).Exists(GetFolderStorageInfo(directoryId, fileId, storageName));
        }

        public bool Delete(long directoryId, long fileId, string storageName = null)
        {

            // Returns whatever the named storage's Delete reports.
            return _factory.Get(storageName).Delete(GetFolderStorageInfo(directoryId, fileId, storageName));
        }

        /// <summary>
        /// Hashes locally with no remote lookup, unlike the HTTP service.
        /// </summary>
        private FolderStorageInfo GetFolderStorageInfo(long directoryId, long fileId, string storageName)
        {
            return new FolderStorageInfo
            {
                FileId = GetIdByExternal(fileId.ToString()),
                FolderId = GetIdByExternal(directoryId.ToString()),
                StorageName = storageName
            };
        }

        public void Dispose()
        {

        }
    }
}
