/*
 * Defines a lock-task status enum and a folder storage factory that also returns a temp directory.
 */
using FileStorage.Core;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public enum FileLockTaskStatus : int
    {
        None = 0,
        Start = 1,
        End = 2,
        /// <summary>
        /// New is an alias of None, so both equal 0.
        /// </summary>
        New = None
    }

    public interface IFolderLocalStorageFactory : IFolderStorageFactory
    {
        string GetTempDir();
    }
}
