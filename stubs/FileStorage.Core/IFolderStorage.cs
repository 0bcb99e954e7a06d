// Stand-in for FileStorage.Core: a named store of files kept in folders.
using System;
using System.IO;

namespace FileStorage.Core
{
    public interface IFolderStorage
    {
        void Save(Stream stream, FolderStorageInfo info);

        /// <summary>Null when there is no such file.</summary>
        Stream GetStream(FolderStorageInfo info);

        FolderStorageFile Get(FolderStorageInfo info);

        bool Exists(FolderStorageInfo info);

        /// <summary>False when there was no such file.</summary>
        bool Delete(FolderStorageInfo info);

        long GetSize(FolderStorageInfo info);

        /// <summary>Puts the file of from at to, replacing a file there.</summary>
        void Move(FolderStorageInfo from, FolderStorageInfo to);

        /// <summary>Deletes the files last written before olderThan (UTC).</summary>
        void ClearTtl(DateTime olderThan);
    }
}
