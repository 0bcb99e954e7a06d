// Stand-in for FileStorage.Core: the place of a file in a folder-structured store.
namespace FileStorage.Core
{
    public class FolderStorageInfo
    {
        public string FileId { get; set; }

        public string FolderId { get; set; }

        public string StorageName { get; set; }
    }
}
