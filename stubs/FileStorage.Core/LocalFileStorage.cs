// Stand-in for FileStorage.Core: a store of files keyed by id in a folder on local disk.
using System.IO;
using FileStorage.Core.Helpers;

namespace FileStorage.Core
{
    public class LocalFileStorage<TKey> : IFileStorage<TKey>
    {
        private readonly string _directory;
        private readonly FileStorageVirtual _virtual;

        public LocalFileStorage(string directory, FileStorageVirtual fileStorageVirtual)
        {
            _directory = directory;
            _virtual = fileStorageVirtual;
            Directory.CreateDirectory(directory);
        }

        public string Name => Path.GetFileName(_directory);

        public void Save(Stream stream, TKey id)
        {
            LocalFiles.Save(GetPath(id), stream);
        }

        public void Save(byte[] bytes, TKey id)
        {
            using (var stream = new MemoryStream(bytes))
            {
                Save(stream, id);
            }
        }

        public Stream GetStream(TKey id)
        {
            return LocalFiles.Open(GetPath(id));
        }

        public bool Exists(TKey id)
        {
            return File.Exists(GetPath(id));
        }

        public bool Delete(TKey id)
        {
            return LocalFiles.Delete(GetPath(id));
        }

        public long GetSize(TKey id)
        {
            return new FileInfo(GetPath(id)).Length;
        }

        private string GetPath(TKey id)
        {
            var key = id.ToString();
            return Path.Combine(_directory, _virtual.GetFolder(key), StringHelper.ToFileName(key));
        }
    }
}
