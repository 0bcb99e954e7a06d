/*
 * Stores and reads files through an injected S3 service, or, when there is none or S3 lacks the
 * file, through a file storage REST service taken from the service registry, with copies kept in
 * local storages. GetId and Save go to S3 whenever it is present. Get, GetStream and Delete use S3
 * only if IsExists or IsExistsOld reports the file, and otherwise fall back to REST. On the REST
 * path Save writes the input into local storage first and uploads that copy. GetStream serves a
 * local copy whose size matches the remote one, or downloads and caches a fresh one.
 */
using System;
using System.IO;
using FileStorage.Contracts.Rest.Impl.FileStorage;
using FileStorage.Core;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services.FileStorages;
using Service.Registry.Common;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class PersistFileStorageService : IPersistFileStorageService
    {
        private readonly IServiceRegistryFactory _serviceRegistryFactory;
        private readonly IPersistFileStorageServiceS3 _persistFileStorageServiceS3;
        private readonly ILogger _logger;
        private readonly IFileLocalStorageFactory _factory;
        private DateTime _lastRefresh;

        private IFileStorageRestService _storageRestService;


        /// <summary>
        /// Passes a null S3 service, so every operation takes the REST path.
        /// </summary>
        public PersistFileStorageService(IServiceRegistryFactory serviceRegistryFactory, ILoggerFactory loggerFactory,  IFileLocalStorageFactory localStorageFactory)
            : this(serviceRegistryFactory, loggerFactory, localStorageFactory, null)
        {
        }

        public PersistFileStorageService(IServiceRegistryFactory serviceRegistryFactory, ILoggerFactory loggerFactory,
            IFileLocalStorageFactory localStorageFactory, IPersistFileStorageServiceS3 persistFileStorageServiceS3)
        {
            _factory = localStorageFactory;
            _serviceRegistryFactory = serviceRegistryFactory;
            _persistFileStorageServiceS3 = persistFileStorageServiceS3;
            _logger = loggerFactory.CreateLogger<PersistFileStorageService>();

        }

        public string GetId(string externalId)
        {
            if (_persistFileStorageServiceS3 != null)
            {
                return _persistFileStorageServiceS3.GetId(externalId);
            }

            return GetProxy().GetIdByExternal(externalId);
        }

        /// <summary>
        /// If S3 holds the file under neither check, the REST path is tried. There the id is
        /// translated with GetIdByExternal before deleting; any failure is only logged, and true is
        /// returned either way.
        /// </summary>
        public bool Delete(string externalId, string storageName = null)
        {
            if (_persistFileStorageServiceS3 != null)
            {
                if (_persistFileStorageServiceS3.IsExists(externalId, storageName) ||
                    _persistFileStorageServiceS3.IsExistsOld(externalId, storageName))
                {
                    return _persistFileStorageServiceS3.Delete(externalId, storageName);
                }
            }

            try
            {
                var proxy = GetProxy();
                var id = proxy.GetIdByExternal(externalId);
                proxy.Delete(id, storageName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"storageName:{storageName};externalId:{externalId};Message:{ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Replaces any existing local copy with the input, then returns a new stream over the
        /// saved copy. The input is rewound before saving and again afterwards so the caller can
        /// still read it, which needs a seekable stream.
        /// </summary>
        private Stream SaveLocal(string fileId, Stream file, string storageName)
        {
            var storage = _factory.Create(storageName);
            if (storage.Exists(fileId))
                storage.Delete(fileId);

            file.Position = 0;
            storage.Save(file, fileId);
            file.Position = 0;
            return storage.GetStream(fileId);
        }

        public string SaveByInternalId(string internalId, Stream file, string storageName)
        {
            // The internal id is mapped through GetId first, so the file is saved under the id the
            // S3 service or the REST service returns for it.
            var externalId = GetId(internalId);
            _logger.LogInformation($"Save file internalId:{internalId};externalId:{externalId}, Length:{file.Length}");

            return Save(externalId, file, storageName);
        }

        public string Save(string externalId, Stream file, string storageName)
        {
            if (_persistFileStorageServiceS3 != null)
            {
                return _persistFileStorageServiceS3.Save(externalId, file, storageName);
            }

            var proxy = GetProxy();
            var stream = SaveLocal(externalId, file, storageName);
            _logger.LogInformation($"Save file externalId:{externalId};id:{externalId}, Length:{file.Length}");
            _logger.LogInformation($"Get proxy file:{externalId}, Length:{file.Length}");
            // A new GUID string goes as the last argument of every upload, and the data sent is
            // the local copy, not the caller's stream.
            proxy.SaveBytes(externalId, storageName, stream, Guid.NewGuid().ToString());
            _logger.LogInformation($"Save file id:{externalId}; externalId:{externalId}, Length:{stream.Length}");

            // The empty using block disposes the stream SaveLocal returned once the upload is
            // done.
            using (stream)
            {
            }

            return externalId;
        }

        public byte[] Get(string externalId, string storageName)
        {
            if (_persistFileStorageServiceS3 != null)
            {
                if (_persistFileStorageServiceS3.IsExists(externalId, storageName) ||
                    _persistFileStorageServiceS3.IsExistsOld(externalId, storageName))
                {
                    return _persistFileStorageServiceS3.Get(externalId, storageName);
                }
            }

            var proxy = GetProxy();
            var id = proxy.GetIdByExternal(externalId);
            using (var buffer = new MemoryStream())
            {
                proxy.WriteToStream(id, storageName, buffer);
                buffer.Position = 0;
                return buffer.ToArray();
            }
        }

        public Stream GetStream(string externalId, string storageName)
        {
            // Returns whatever GetContentStream gives, which is null when the file is found
            // nowhere or the REST path fails.
            var contentStream = GetContentStream(externalId, storageName);
            if (contentStream != null)
            {
                return contentStream;
            }

            return null;
        }

        private Stream GetContentStream(string externalId, string storageName)
        {
            if (_persistFileStorageServiceS3 != null)
            {
                if (_persistFileStorageServiceS3.IsExists(externalId, storageName) ||
                    _persistFileStorageServiceS3.IsExistsOld(externalId, storageName))
                {
                    return _persistFileStorageServiceS3.GetStream(externalId, storageName);
                }
            }

            try
            {
                var proxy = GetProxy();
                // A file the REST service does not report ends in a null result without touching
                // local storage.
                if (proxy.Exists(externalId, storageName))
                {
                    var storage = _factory.Create(storageName);
                    var size = proxy.GetSize(externalId, storageName);
                    var memoryStream = new MemoryStream();
                    if (storage.Exists(externalId))
                    {
                        // A local copy whose size differs from the remote one is deleted and
                        // downloaded again. A matching copy is served directly, and only a null
                        // stream from it falls through to the download.
                        if (storage.GetSize(externalId) != size)
                        {
                            storage.Delete(externalId);
                        }
                        else
                        {
                            var lstream = storage.GetStream(externalId);
                            if (lstream != null)
                            {
                                return lstream;
                            }
                        }
                    }

                    // Downloads in about ten chunks: a size of 1000 gives 100-byte requests, and
                    // sizes under 10 use 1-byte requests. A null chunk ends the load with a null result.
                    var buffer = new byte[Math.Max(size / 10, 1)];
                    for (var offset = 0; offset < size;)
                    {
                        // buffer is replaced by each returned array, so each request asks for the
                        // length the previous one returned, and offset moves by that length.
                        buffer = proxy.GetBytes(externalId, offset, buffer.Length, storageName);
                        if (buffer == null) return null;
                        offset += buffer.Length;
                        memoryStream.Write(buffer, 0, buffer.Length);
                    }

                    memoryStream.Seek(0, SeekOrigin.Begin);
                    // The download is copied out as a byte array to save locally. The memory
                    // stream is then rewound and returned, so a later call with matching sizes
                    // reads the local copy instead.
                    var bytes = new byte[memoryStream.Length];
                    memoryStream.Read(bytes, 0, bytes.Length);
                    storage.Save(bytes, externalId);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    return memoryStream;
                }
            }
            catch (Exception ex)
            {
                // Any exception on the REST path, including a failed chunk download, is logged and
                // yields null.
                _logger.LogError(ex.Message, ex);
            }

            return null;
        }

        private IFileStorageRestService GetProxy()
        {
            // A new REST client is created when none exists or the current one is more than ten
            // minutes old; one made at minute 0 is reused through minute 10 and replaced on the
            // first call after that.
            if (_storageRestService == null || _lastRefresh < DateTime.UtcNow.AddMinutes(-10))
            {
                _storageRestService = _serviceRegistryFactory
                    .CreateRest<IFileStorageRestService, FileStorageRestService>();
                _lastRefresh = DateTime.UtcNow;
            }

            return _storageRestService;
        }
    }
}
