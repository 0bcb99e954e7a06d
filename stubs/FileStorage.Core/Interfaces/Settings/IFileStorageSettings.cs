// Stand-in for FileStorage.Core: settings of the local file store.
namespace FileStorage.Core.Interfaces.Settings
{
    public interface IFileStorageSettings
    {
        string RootDirectory { get; }
    }
}
