/*
 * Wraps one FolderStorageFactory, built over new FileStorageSettings and a FileStorageVirtual, and
 * forwards Create, Get, GetAll and GetNames to it unchanged; only GetTempDir is answered without
 * it. The inner factory is made once per instance, so all calls on an instance share it.
 */
using FileStorage.Core;
using FileStorage.Core.Interfaces.Settings;
using TORTELIO.Storage.Server.Services.Impl.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Same construction as FileLocalStorageFactory but for folder storages; the temp directory
    /// comes from TempFileHelpers, not from the factory.
    /// </summary>
    public sealed class FolderLocalStorageFactory : IFolderLocalStorageFactory, IFolderStorageFactory
    {
        private readonly IFolderStorageFactory _factory;

        private readonly FileStorageSettings _fileStorageSettings;

        public FolderLocalStorageFactory()
        {
            // The settings object is both kept in a field and handed to the inner factory, so both
            // refer to the same instance.
            _fileStorageSettings = new FileStorageSettings();
            var fileStorageVirtual = new FileStorageVirtual(2000);
            // The third constructor argument is passed as null.
            _factory = new FolderStorageFactory(_fileStorageSettings, fileStorageVirtual, null);
        }

        public IFolderStorage Create(string name)
        {
            return _factory.Create(name);
        }

        public string GetTempDir()
        {
            return TempFileHelpers.GetTempDir();
        }

        public IFolderStorage Get(string name)
        {
            return _factory.Get(name);
        }

        public System.Collections.Generic.List<IFolderStorage> GetAll()
        {
            return _factory.GetAll();
        }

        public System.Collections.Generic.List<string> GetNames()
        {
            return _factory.GetNames();
        }
    }
}
