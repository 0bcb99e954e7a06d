// Stand-in for FileStorage.Core: opens the named stores of files keyed by id under RootDirectory/files.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;

namespace FileStorage.Core
{
    public class FileStorageFactory : IFileStorageFactory<string>
    {
        private readonly string _directory;
        private readonly FileStorageVirtual _virtual;
        private readonly ConcurrentDictionary<string, LocalFileStorage<string>> _storages = new ConcurrentDictionary<string, LocalFileStorage<string>>();

        public FileStorageFactory(FileStorageSettings settings, FileStorageVirtual fileStorageVirtual, ILogger logger)
        {
            _directory = Path.Combine(settings.RootDirectory, "files");
            _virtual = fileStorageVirtual;
            logger?.LogInformation($"Local file storage in {_directory}");
        }

        /// <summary>Create and Get both open the store, making its folder when it is new; a null name is "Default".</summary>
        public IFileStorage<string> Create(string name)
        {
            var folder = StringHelper.ToFileName(name ?? LocalFiles.DefaultName);
            return _storages.GetOrAdd(folder, x => new LocalFileStorage<string>(Path.Combine(_directory, x), _virtual));
        }

        public IFileStorage<string> Get(string name)
        {
            return Create(name);
        }

        public List<IFileStorage<string>> GetAll()
        {
            return GetNames().Select(Create).ToList();
        }

        public List<string> GetNames()
        {
            return LocalFiles.GetNames(_directory).ToList();
        }
    }
}
