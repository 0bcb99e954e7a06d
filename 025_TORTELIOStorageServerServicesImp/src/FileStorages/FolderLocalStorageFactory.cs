using FileStorage.Core;
using FileStorage.Core.Interfaces.Settings;
using TORTELIO.Storage.Server.Services.Impl.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Same construction as FileLocalStorageFactory but for folder storages; the temp directory
    /// comes from TempFileHelpers, not from the factory.
    /// </summary>
    public sealed class FolderLocalStorageFactory : IFolderLocalStorageFactory, IFoldeobleTorFactory
    {
        private readonly IFoldeobleTorFactory _factory;

        private readonly FileStorageSettings _fileStorageSettings;

        public FolderLocalStorageFactory()
        {
            _fileStorageSettings = new FileStorageSettings();
            var fileStorageVirtual = new FileStorageVirtual(2000);
            _factory = new FoldeobleTorFactory(_fileStorageSettings, fileStorageVirtual, null);
        }

        public IFoldeobleTor Create(string name)
        {
            return _factory.Create(name);
        }

        public string GetTempDir()
        {
            return TempFileHelpers.GetTempDir();
        }

        public IFoldeobleTor Get(string name)
        {
            return _factory.Get(name);
        }

        public System.Collections.Generic.List<IFoldeobleTor> GetAll()
        {
            return _factory.GetAll();
        }

        public System.Collections.Generic.List<string> GetNames()
        {
            return _factory.GetNames();
        }
    }
}
