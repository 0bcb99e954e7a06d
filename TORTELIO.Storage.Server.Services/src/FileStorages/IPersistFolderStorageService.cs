using System.IO;

namespace TORTELIO.Storage.Server.Services.FileStorages
{
    public interface IPersistFolderStorageService
    {
        /// <summary>
        /// Перемещение файла в другой каталог
        /// </summary>
        /// <param name="directoryId">каталог из которого перемещаем</param>
        /// <param name="toDirectoryId">каталог в который перемещаем</param>
        /// <param name="fileId">файл который перемещаем</param>
        /// <param name="storageName">назв. хранилища</param>
        /// <returns>id файла в его новом месте</returns>
        string Move(long directoryId, long toDirectoryId, long fileId, string storageName = null);

        /// <summary>
        /// Files are keyed by both directory and file id, so a file stored under one directory
        /// cannot be found under another.
        /// </summary>
        string Save(long directoryId, long fileId, Stream stream, string storageName = null);

        byte[] Get(long directoryId, long fileId, string storageName = null);

        string GetId(long internalId);

        Stream GetStream(long directoryId, long fileId, string storageName = null);

        bool IsExists(long directoryId, long fileId, string storageName = null);

        bool Delete(long directoryId, long fileId, string storageName = null);
    }

    public interface IPersistFolderStorageServiceS3 : IPersistFolderStorageService
    {
        /// <summary>
        /// dispose tells whether the stream is disposed after saving; the base Save has no such
        /// option.
        /// </summary>
        string Save(long directoryId, long fileId, Stream fileStream, string storageName, bool dispose);

        /// <summary>
        /// Checks under the old lookup scheme, while IsExists uses the current one.
        /// </summary>
        bool IsExistsOld(long directoryId, long fileId, string storageName = null);
    }
}
