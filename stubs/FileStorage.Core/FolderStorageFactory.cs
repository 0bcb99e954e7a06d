// Stand-in for FileStorage.Core: opens the named folder-structured stores under RootDirectory/folders.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;

namespace FileStorage.Core
{
    public class FolderStorageFactory : IFolderStorageFactory
    {
        private readonly string _directory;
        private readonly FileStorageVirtual _virtual;
        private readonly ConcurrentDictionary<string, LocalFolderStorage> _storages = new ConcurrentDictionary<string, LocalFolderStorage>();

        public FolderStorageFactory(FileStorageSettings settings, FileStorageVirtual fileStorageVirtual, ILogger logger)
        {
            _directory = Path.Combine(settings.RootDirectory, "folders");
            _virtual = fileStorageVirtual;
            logger?.LogInformation($"Local folder storage in {_directory}");
        }

        /// <summary>Create and Get both open the store, making its folder when it is new; a null name is "Default".</summary>
        public IFolderStorage Create(string name)
        {
            var folder = StringHelper.ToFileName(name ?? LocalFiles.DefaultName);
            return _storages.GetOrAdd(folder, x => new LocalFolderStorage(Path.Combine(_directory, x), _virtual));
        }

        public IFolderStorage Get(string name)
        {
            return Create(name);
        }

        public List<IFolderStorage> GetAll()
        {
            return GetNames().Select(Create).ToList();
        }

        public List<string> GetNames()
        {
            return LocalFiles.GetNames(_directory).ToList();
        }
    }
}
