/*
 * Wraps one FileStorageFactory, built with fresh FileStorageSettings, a FileStorageVirtual(2000)
 * and a null third argument, behind the local-storage factory interface. Each of Create, Get,
 * GetAll and GetNames forwards to that inner factory, so every caller of this instance works with
 * the same set of named storages.
 */
using FileStorage.Core;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class FileLocalStorageFactory : IFileLocalStorageFactory, IFileStorageFactory<string>
    {
        private readonly IFileStorageFactory<string> _factory;

        public FileLocalStorageFactory()
        {
            var settings = new FileStorageSettings();
            _factory = new FileStorageFactory(settings,
                                  new FileStorageVirtual(2000), null);
        }

        public IFileStorage<string> Create(string name)
        {
            return _factory.Create(name);
        }

        public IFileStorage<string> Get(string name)
        {
            return _factory.Get(name);
        }

        public System.Collections.Generic.List<IFileStorage<string>> GetAll()
        {
            return _factory.GetAll();
        }

        public System.Collections.Generic.List<string> GetNames()
        {
            return _factory.GetNames();
        }
    }
}
