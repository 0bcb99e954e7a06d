// Stand-in for FileStorage.Core: spreads the files of a storage over a fixed number of sub-folders.
using System;
using FileStorage.Core.Helpers;

namespace FileStorage.Core
{
    public class FileStorageVirtual
    {
        public FileStorageVirtual(int folderCount)
        {
            FolderCount = Math.Max(folderCount, 1);
        }

        public int FolderCount { get; }

        /// <summary>The sub-folder of a key, from its SHA-1 hash: the same key always gets the same one.</summary>
        public string GetFolder(string key)
        {
            var hash = Convert.FromHexString(StringHelper.GetSha1Hash(key));
            return (BitConverter.ToUInt32(hash, 0) % (uint)FolderCount).ToString();
        }
    }
}
