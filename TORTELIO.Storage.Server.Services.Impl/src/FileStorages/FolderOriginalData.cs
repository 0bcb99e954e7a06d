/*
 * Data holder pairing a folder id and a file id with a storage name, folder storage info and a
 * Dispose flag.
 */
using FileStorage.Core;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class FolderOriginalData
    {
        public long FolderId { get; set; }

        public long FileId { get; set; }

        public string StorageName { get; set; }

        public FolderStorageInfo StorageInfo { get; set; }

        public bool Dispose { get; set; }
    }
}
