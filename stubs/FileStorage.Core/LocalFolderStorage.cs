// Stand-in for FileStorage.Core: a store of files kept in folders on local disk.
using System;
using System.IO;
using FileStorage.Core.Helpers;

namespace FileStorage.Core
{
    public class LocalFolderStorage : IFolderStorage
    {
        private readonly string _directory;
        private readonly FileStorageVirtual _virtual;

        public LocalFolderStorage(string directory, FileStorageVirtual fileStorageVirtual)
        {
            _directory = directory;
            _virtual = fileStorageVirtual;
            Directory.CreateDirectory(directory);
        }

        public string Name => Path.GetFileName(_directory);

        public void Save(Stream stream, FolderStorageInfo info)
        {
            LocalFiles.Save(GetPath(info), stream);
        }

        public Stream GetStream(FolderStorageInfo info)
        {
            return LocalFiles.Open(GetPath(info));
        }

        public FolderStorageFile Get(FolderStorageInfo info)
        {
            return new FolderStorageFile { Stream = GetStream(info) };
        }

        public bool Exists(FolderStorageInfo info)
        {
            return File.Exists(GetPath(info));
        }

        public bool Delete(FolderStorageInfo info)
        {
            return LocalFiles.Delete(GetPath(info));
        }

        public long GetSize(FolderStorageInfo info)
        {
            return new FileInfo(GetPath(info)).Length;
        }

        public void Move(FolderStorageInfo from, FolderStorageInfo to)
        {
            var path = GetPath(to);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Move(GetPath(from), path, true);
        }

        public void ClearTtl(DateTime olderThan)
        {
            foreach (var file in Directory.EnumerateFiles(_directory, "*", SearchOption.AllDirectories))
            {
                if (File.GetLastWriteTimeUtc(file) < olderThan)
                {
                    File.Delete(file);
                }
            }
        }

        private string GetPath(FolderStorageInfo info)
        {
            var folder = info.FolderId ?? string.Empty;
            return Path.Combine(_directory, _virtual.GetFolder(folder), StringHelper.ToFileName(folder),
                StringHelper.ToFileName(info.FileId));
        }
    }
}
