/*
 * Implements the storage service purely over local file storages, with no remote or S3 calls.
 * Every id passed in goes through GetSha1Hash before it reaches the storage, and a null storage
 * name falls back to FileStorageConsts.Default. Storages are looked up with the factory's Get
 * rather than Create.
 */
using System.IO;
using FileStorage.Contracts.Rest.Impl.FileStorage;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class PersistFileStorageServiceLocal : IPersistFileStorageService
    {
        private readonly IFileLocalStorageFactory _factory;

        private readonly ILogger _logger;

        public PersistFileStorageServiceLocal(ILoggerFactory loggerFactory, IFileLocalStorageFactory factory)
        {
            _factory = factory;
            _logger = loggerFactory.CreateLogger<PersistFileStorageServiceLocal>();
        }

        /// <summary>
        /// GetId and GetIdByExternal return the same hash, so a caller gets the same result from
        /// either.
        /// </summary>
        public string GetId(string externalId)
        {
            return GetIdByExternal(externalId);
        }

        public string GetIdByExternal(string id)
        {
            return id.GetSha1Hash();
        }

        public bool Delete(string externalId, string storageName = null)
        {
            var id = GetIdByExternal(externalId);

            // Returns whatever the storage's Delete reports for the hashed id.
            return _factory.Get(storageName ?? FileStorageConsts.Default).Delete(id);
        }

        public string SaveByInternalId(string internalId, Stream file, string storageName)
        {
            var externalId = GetIdByExternal(internalId);
            // The logged externalId is already the hash of internalId; Save hashes it once more
            // before storing.
            _logger.LogInformation($"Save file internalId:{internalId};externalId:{externalId}, Length:{file.Length}");

            return Save(externalId, file, storageName);
        }

        /// <summary>
        /// The given id is hashed here, so SaveByInternalId stores under a hash of a hash; the id
        /// returned is the one Get, GetStream and Delete take, as the remote store returns it.
        /// </summary>
        public string Save(string externalId, Stream stream, string storageName)
        {
            _logger.LogInformation($"Local Save file   externalId:{externalId}, Length:{stream.Length}");
            var id = GetIdByExternal(externalId);
            _factory.Get(storageName ?? FileStorageConsts.Default).Save(stream, id);

            return externalId;
        }

        public byte[] Get(string externalId, string storageName)
        {
            var id = GetIdByExternal(externalId);
            // The using disposes the storage stream once its contents are copied; the returned
            // array holds the whole file.
            using (var stream = _factory.Get(storageName ?? FileStorageConsts.Default).GetStream(id))
            {
                var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                memoryStream.Position = 0;
                return memoryStream.ToArray();
            }
        }

        public Stream GetStream(string id, string storageName)
        {
            // Returns the storage stream itself; unlike Get, nothing here disposes it.
            return _factory.Get(storageName ?? FileStorageConsts.Default).GetStream(GetIdByExternal(id));
        }
    }
}
