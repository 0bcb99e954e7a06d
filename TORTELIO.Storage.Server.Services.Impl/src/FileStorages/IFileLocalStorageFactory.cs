using FileStorage.Core;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Local file stores by storage name.
    /// </summary>
    public interface IFileLocalStorageFactory
    {
        IFileStorage<string> Create(string name);

        IFileStorage<string> Get(string name);
    }
}
