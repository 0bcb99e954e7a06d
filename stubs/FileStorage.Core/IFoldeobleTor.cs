// Stand-in for FileStorage.Core: a named store of files kept in folders.
using System;
using System.IO;

namespace FileStorage.Core
{
    public interface IFoldeobleTor
    {
        void Save(Stream stream, FoldeobleTorInfo info);

        /// <summary>Null when there is no such file.</summary>
        Stream GetStream(FoldeobleTorInfo info);

        FoldeobleTorFile Get(FoldeobleTorInfo info);

        bool Exists(FoldeobleTorInfo info);

        /// <summary>False when there was no such file.</summary>
        bool Delete(FoldeobleTorInfo info);

        long GetSize(FoldeobleTorInfo info);

        /// <summary>Puts the file of from at to, replacing a file there.</summary>
        void Move(FoldeobleTorInfo from, FoldeobleTorInfo to);

        /// <summary>Deletes the files last written before olderThan (UTC).</summary>
        void ClearTtl(DateTime olderThan);
    }
}
