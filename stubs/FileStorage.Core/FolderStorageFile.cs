// Stand-in for FileStorage.Core: a file read from a folder-structured store.
using System.IO;

namespace FileStorage.Core
{
    public class FolderStorageFile
    {
        /// <summary>Null when there is no such file.</summary>
        public Stream Stream { get; set; }
    }
}
