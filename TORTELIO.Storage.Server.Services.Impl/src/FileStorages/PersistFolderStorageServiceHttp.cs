/*
 * Stores and reads folder files through a remote folder-storage REST service, keeping a local copy
 * through the local storage factory and deferring to an optional S3 service. Saves write the local
 * copy, record an in-progress copying task, then upload in the background, with _uploading
 * stopping duplicate uploads of one file. Reads try S3, then the local copy, then a remote
 * download that refills the local copy. Without an S3 service a background thread loops each
 * minute, retrying unfinished copy tasks and clearing expired storage entries and old temp files,
 * until Dispose clears _isRun.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileStorage.Contracts.Rest.Impl;
using FileStorage.Core;
using Newtonsoft.Json;
using Service.Registry.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class PersistFolderStorageServiceHttp : IPersistFolderStorageService
    {
        private readonly IServiceRegistryFactory _serviceRegistryFactory;
        private readonly ILocalLogger _localLogger;
        private readonly ITaskRepository _taskRepository;
        private readonly IFolderLocalStorageFactory _factory;
        private readonly IPersistFolderStorageServiceS3 _persistFolderStorageServiceS3;
        private readonly bool _useLocal;
        /// <summary>
        /// Loop flag for the background thread, read at the top of each pass, so clearing it stops
        /// the thread only after the current pass and its sleep.
        /// </summary>
        private bool _isRun;
        /// <summary>
        /// Created and started only when no S3 service is passed; otherwise it stays null.
        /// </summary>
        private readonly Thread _thread;
        private readonly string _tempFolder;
        private readonly FileLockContainer _lockContainer;
        /// <summary>
        /// Keys of uploads now running, in the form folderId_fileId_storageName; used as a
        /// concurrent set, so only the keys matter.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _uploading = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Paired with _storageRestService: GetConnection rebuilds the cached client once this time
        /// is more than ten minutes old.
        /// </summary>
        private DateTime _lastRefresh;
        private IFolderStorageRestService _storageRestService;

        public PersistFolderStorageServiceHttp(IServiceRegistryFactory serviceRegistryFactory, ILocalLogger localLogger,
            ITaskRepository taskRepository, IFolderLocalStorageFactory folderLocalStorageFactory)
            : this(serviceRegistryFactory, localLogger, taskRepository, folderLocalStorageFactory, null)
        {
        }

        /// <summary>
        /// Storage names whose expired entries ClearTtl purges, each mapped to the time of its last
        /// purge; the constructor seeds three names.
        /// </summary>
        private readonly Dictionary<string, DateTime> _ttlStorage = new Dictionary<string, DateTime>(10);

        public PersistFolderStorageServiceHttp(IServiceRegistryFactory serviceRegistryFactory, ILocalLogger localLogger,
            ITaskRepository taskRepository, IFolderLocalStorageFactory folderLocalStorageFactory, IPersistFolderStorageServiceS3 persistFolderStorageServiceS3)
        {
            _serviceRegistryFactory = serviceRegistryFactory;
            _localLogger = localLogger;
            _taskRepository = taskRepository;
            _factory = folderLocalStorageFactory;
            _persistFolderStorageServiceS3 = persistFolderStorageServiceS3;
            // Set only here and always true, so the SaveLocal, GetLocalStream, SetLocalStream and
            // DeleteLocal cache paths run.
            _useLocal = true;
            _isRun = true;
            _lockContainer = new FileLockContainer();
            _ttlStorage[FileStorageConsts.R7Default] = DateTime.UtcNow;
            _ttlStorage[FileStorageConsts.Emails] = DateTime.UtcNow;
            _ttlStorage[FileStorageConsts.Avatar] = DateTime.UtcNow;
            _tempFolder = TempFileHelpers.GetTempDir();
            _tempFolder = _factory.GetTempDir();

            // With an S3 service the maintenance thread is not started, so copy tasks are not
            // retried here and no TTL or temp cleanup runs.
            if (_persistFolderStorageServiceS3 == null)
            {
                _thread = new Thread(ClearTtl);
                _thread.Start();
            }
        }

        /// <summary>
        /// Each pass retries copy tasks, purges storages, deletes old temp files and forces a
        /// garbage collection; any exception is logged and the loop goes on after the one-minute
        /// sleep.
        /// </summary>
        private void ClearTtl()
        {
            while (_isRun)
            {
                try
                {
                    SyncFiles();
                    _localLogger.Info($"Start Clear ttl: {DateTime.UtcNow}");
                    foreach (var storage in _ttlStorage.ToList())
                    {
                        // A storage is purged when its stored time is under 30 minutes old; the
                        // time is then reset to now, and entries older than five days are cleared.
                        if (storage.Value.AddMinutes(30) > DateTime.UtcNow)
                        {
                            _ttlStorage[storage.Key] = DateTime.UtcNow;
                            _factory.Get(storage.Key).ClearTtl(DateTime.UtcNow.AddDays(-5));
                            _localLogger.Info("Clear ttl: " + storage.Key);
                        }
                    }

                    // Recreates a missing temp folder so GetFiles does not throw.
                    if (!Directory.Exists(_tempFolder))
                    {
                        Directory.CreateDirectory(_tempFolder);
                    }

                    var files = Directory.GetFiles(_tempFolder, "*");
                    _localLogger.Info($"Start delete from tmp count:{files.Length}");
                    foreach (var f in files)
                    {
                        var info = new FileInfo(f);
                        // Deletes only temp files whose creation time is more than one day before
                        // this pass.
                        if (info.CreationTime < DateTime.UtcNow.AddDays(-1))
                        {
                            File.Delete(f);
                            _localLogger.Info("File was deleted from " + f);
                        }
                    }

                    GC.Collect(2, GCCollectionMode.Optimized);
                }
                catch (Exception e)
                {
                    _localLogger.Error(e.Message, e);
                }

                Thread.Sleep(60000*1);
            }
        }

        private void SyncFiles()
        {
            // Retries copying tasks still in progress, queried with the same -1 user id and type
            // that SaveInternal gives new tasks; tasks run in parallel and each failure is logged
            // alone without stopping the others.
            Parallel.ForEach(_taskRepository.Get(-1, UserTaskStatus.InProgress, UserTaskType.Copying), (task) =>
            {
                try
                {
                    _localLogger.Info($"Sync file : {DateTime.UtcNow}");
                    if (task.Type != UserTaskType.Copying)
                    {
                        return;
                    }

                    var data = JsonConvert.DeserializeObject<FolderOriginalData>(task.Json);
                    // The stream comes from GetLocalStream and belongs to this sync, so SaveFile
                    // must dispose it after the upload.
                    data.Dispose = true;
                    var fileStream = GetLocalStream(data.FolderId, data.FileId, data.StorageName);
                    if (fileStream != null)
                    {
                        SaveFile(data, task, fileStream);
                    }
                    else
                    {
                        // No usable local copy: the task is set to Error and saved, taking it out
                        // of the in-progress state.
                        _localLogger.Warn($"File not found Id:{task.Id};FileId:{data.FileId};FolderId:{data.FolderId}");
                        task.Status = UserTaskStatus.Error;
                        _taskRepository.Save(task);
                    }
                }
                catch (Exception e)
                {
                    _localLogger.Error(e.Message, e);
                }
            });
        }

        /// <summary>
        /// Returns the cached REST client, making a new one when none exists or the last was made
        /// over ten minutes ago; made at minute 0, it is reused through minute 10 and rebuilt on
        /// the first call after that.
        /// </summary>
        private IFolderStorageRestService GetConnection()
        {
            if (_storageRestService == null || _lastRefresh < DateTime.UtcNow.AddMinutes(-10))
            {
                _storageRestService = _serviceRegistryFactory.CreateRest<IFolderStorageRestService, FileStorage.Contracts.Rest.Impl.FileStorage.FolderStorageRestService>(null);
                _lastRefresh = DateTime.UtcNow;
            }

            return _storageRestService;
        }

        /// <summary>
        /// Runs the action on the caller's thread; throws InvalidOperationException if no client
        /// could be made.
        /// </summary>
        private void Run(Action<IFolderStorageRestService> action)
        {
            var connection = GetConnection();
            if (connection == null)
            {
                throw new InvalidOperationException("Connection to fs does not established");
            }

            action(connection);
        }

        /// <summary>
        /// Like Run but inside a started task; exceptions, including a missing connection, fault
        /// the returned task instead of reaching the caller.
        /// </summary>
        private Task RunAsync(Action<IFolderStorageRestService> action)
        {
            return Task.Factory.StartNew(() =>
            {
                var connection = GetConnection();
                if (connection == null)
                {
                    throw new InvalidOperationException("Connection to fs does not established");
                }

                action(connection);
            });
        }

        /// <summary>
        /// Returns the function's result; finallyAction runs whether func returns or throws, but
        /// not when the connection check fails, because that throws before the try.
        /// </summary>
        private TValue Execute<TValue>(Func<IFolderStorageRestService, TValue> func, Action finallyAction = null)
        {
            var connection = GetConnection();
            if (connection == null)
            {
                throw new InvalidOperationException("Connection to fs does not established");
            }

            try
            {
                return func(connection);
            }
            finally
            {
                if (finallyAction != null)
                {
                    finallyAction();
                }
            }
        }

        public string Move(long directoryId, long toDirectoryId, long fileId, string storageName = null)
        {
            _localLogger.Info($"Move file from:{directoryId};to:{toDirectoryId}; fileId: {fileId}");

            // Uses the S3 move only when S3 lacks the file but IsExistsOld reports it; every other
            // case moves through the REST service and returns an empty string.
            if (_persistFolderStorageServiceS3 != null && (!_persistFolderStorageServiceS3.IsExists(directoryId, fileId,
                    storageName) && _persistFolderStorageServiceS3.IsExistsOld(directoryId, fileId, storageName)))
            {
                return _persistFolderStorageServiceS3.Move(directoryId, toDirectoryId, fileId, storageName);
            }

            Run(c => c.Move(directoryId.ToString(), toDirectoryId.ToString(), fileId.ToString(), storageName));
            return String.Empty;
        }

        public string Save(long directoryId, long fileId, Stream stream, string storageName = null)
        {
            _localLogger.Info($"Save file dir:{directoryId};fileId: {fileId}");
            // With an S3 service the save goes there alone, skipping SaveInternal's local copy and
            // upload task.
            if (_persistFolderStorageServiceS3 != null)
            {
                return _persistFolderStorageServiceS3.Save(directoryId, fileId, stream, storageName);
            }

            return SaveInternal(directoryId, fileId, stream, storageName);
        }

        /// <summary>
        /// Returns the id the REST service maps fileId to, saves a local copy, records a copying
        /// task, then starts the upload, which finishes after this method returns.
        /// </summary>
        private string SaveInternal(long directoryId, long fileId, Stream stream, string storageName)
        {
            var externalFileId = fileId.ToString();
            var id = Execute(c => c.GetIdByExternal(externalFileId));
            var streamNew = SaveLocal(directoryId, fileId, stream, storageName);
            // True when SaveLocal returned the local copy's stream rather than the caller's, so
            // SaveFile disposes only a stream this class opened.
            var dispose = streamNew != stream;
            var folderStorageInfo = GetFolderStorageInfo(directoryId, fileId, storageName);
            var data = new FolderOriginalData
            {
                FileId = fileId,
                FolderId = directoryId,
                StorageName = storageName,
                StorageInfo = folderStorageInfo,
                Dispose = dispose
            };
            var task = new UserTask
            {
                Status = UserTaskStatus.InProgress,
                UserId = -1,
                Type = UserTaskType.Copying,
                Json = JsonConvert.SerializeObject(data)
            };
            // Stored before the upload so that, if the upload never completes, SyncFiles finds the
            // task still in progress and retries it.
            _taskRepository.Save(task);
            SaveFile(data, task, streamNew);
            return id;
        }

        /// <summary>
        /// Uploads in the background and marks the task Complete at 100 percent; for file 42 in
        /// folder 5 with a null storage name the key is 5_42_, and a second call with that key
        /// while the first runs returns at once.
        /// </summary>
        private void SaveFile(FolderOriginalData folderOriginalData, UserTask userTask, Stream fileStream)
        {
            var key = $"{folderOriginalData.FolderId}_{folderOriginalData.FileId}_{folderOriginalData.StorageName}";
            if (!_uploading.TryAdd(key, 0))
            {
                // An upload of this file is already running; the task stays in progress.
                if (folderOriginalData.Dispose)
                {
                    fileStream.Dispose();
                }

                return;
            }

            RunAsync(c =>
            {
                c.Write(folderOriginalData.FolderId.ToString(), folderOriginalData.FileId.ToString(), folderOriginalData.StorageName, fileStream, Guid.NewGuid().ToString());
                userTask.Status = UserTaskStatus.Complete;
                userTask.Percent = 100;
                _taskRepository.Save(userTask);
            }).ContinueWith(t =>
            {
                // A failed write leaves the task unsaved in its in-progress state; the error is
                // only logged.
                if (t.Exception != null)
                {
                    _localLogger.Error(t.Exception.GetBaseException().Message, t.Exception);
                }

                byte removed;
                // Released before disposal so a later save or sync of the same file can start a
                // new upload.
                _uploading.TryRemove(key, out removed);

                if (!folderOriginalData.Dispose)
                {
                    return;
                }

                // The empty using block disposes the stream owned by this upload.
                using (fileStream)
                {
                }
            });
        }

        /// <summary>
        /// Reads a MemoryStream from GetStream directly; other streams are copied into a new
        /// MemoryStream and disposed.
        /// </summary>
        public byte[] Get(long directoryId, long fileId, string storageName = null)
        {
            var stream = GetStream(directoryId, fileId, storageName);
            var result = stream as MemoryStream;

            if (result == null)
            {
                result = new MemoryStream();
                using (stream)
                {
                    stream.CopyTo(result);
                }
            }

            result.Position = 0;

            return result.ToArray();
        }

        public string GetId(long internalId)
        {
            if (_persistFolderStorageServiceS3 != null)
            {
                return _persistFolderStorageServiceS3.GetId(internalId);
            }

            // Without S3 the id is the SHA-1 hash of the decimal id text, the same helper the
            // local service uses.
            return FileStorage.Contracts.Rest.Impl.FileStorage.StringHelper.GetSha1Hash(internalId.ToString());
        }

        /// <summary>
        /// Tries S3 (either check), then the local copy, then a remote download; when S3 is set,
        /// any stream found locally or remotely is also saved to S3 and the local copy is reopened.
        /// </summary>
        public Stream GetStream(long directoryId, long fileId, string storageName = null)
        {
            if (_persistFolderStorageServiceS3 != null)
            {
                if (_persistFolderStorageServiceS3.IsExists(directoryId, fileId, storageName) || _persistFolderStorageServiceS3.IsExistsOld(directoryId, fileId, storageName))
                {
                    return _persistFolderStorageServiceS3.GetStream(directoryId, fileId, storageName);
                }
            }
            Stream stream = null;
            stream = GetLocalStream(directoryId, fileId, storageName);
            // No local copy: the download runs through the lock container under a per-file key,
            // writing the remote file into the local store.
            if (stream == null)
            {
                var key = $"{directoryId}_{fileId}_{storageName}";
                // If the download task finishes within one second the fresh local copy is read;
                // otherwise the remote stream is fetched again directly. A faulted download task
                // makes Wait throw.
                if (_lockContainer.StartAsync(key, () =>
                {
                    try
                    {
                        var remote = Execute(c => c.GetStream(directoryId.ToString(), fileId.ToString(), storageName));
                        if (remote != null)
                        {
                            var folderStorageInfo = GetFolderStorageInfo(directoryId, fileId, storageName);
                            SetLocalStream(storageName, remote, folderStorageInfo);
                            // The remote stream is disposed once its bytes are stored locally.
                            using (remote)
                            {
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _localLogger.Error(e.Message, e);
                        throw;
                    }
                }).Wait(1000))
                {
                    stream = GetLocalStream(directoryId, fileId, storageName);
                }
                else
                {
                    stream = Execute(c => c.GetStream(directoryId.ToString(), fileId.ToString(), storageName));
                }
            }

            if ((_persistFolderStorageServiceS3 != null) && (stream != null))
            {
                _persistFolderStorageServiceS3.Save(directoryId, fileId, stream, storageName, true);
                // Reread from the local store after the S3 save; without a local copy this is
                // null.
                stream = GetLocalStream(directoryId, fileId, storageName);
            }
            

            return stream;
        }

        public bool IsExists(long directoryId, long fileId, string storageName = null)
        {
            // True if S3 has the file under either check; otherwise the REST service decides.
            if (_persistFolderStorageServiceS3 != null)
            {
                if (_persistFolderStorageServiceS3.IsExists(directoryId, fileId, storageName) || _persistFolderStorageServiceS3.IsExistsOld(directoryId, fileId, storageName))
                {
                    return true;
                }
            }

            return Execute(c => c.IsExists(directoryId.ToString(), fileId.ToString(), storageName));
        }

        public bool Delete(long directoryId, long fileId, string storageName = null)
        {
            _localLogger.Info($"Delete file from:{directoryId}; fileId: {fileId}");

            // Removes the S3 copy when S3 has it, otherwise the local cache copy; the REST delete
            // always runs and its result is returned.
            if (_persistFolderStorageServiceS3 != null && _persistFolderStorageServiceS3.IsExists(directoryId, fileId, storageName))
            {
                _persistFolderStorageServiceS3.Delete(directoryId, fileId, storageName);
            }
            else
            {
                DeleteLocal(directoryId, fileId, storageName);
            }

            return Execute(c => c.Delete(directoryId.ToString(), fileId.ToString(), storageName));
        }

        /// <summary>
        /// Replaces any existing local copy with the given stream, rewinds the input and returns a
        /// new stream over the local copy; the input must be seekable.
        /// </summary>
        private Stream SaveLocal(long directoryId, long fileId, Stream file, string storageName)
        {
            if (!_useLocal)
            {
                return file;
            }

            var service = _factory.Create(storageName);
            var folderStorageInfo = GetFolderStorageInfo(directoryId, fileId, storageName);
            if (service.Exists(folderStorageInfo))
            {
                service.Delete(folderStorageInfo);
            }

            file.Position = 0;

            service.Save(file, folderStorageInfo);
            file.Position = 0;
            return service.GetStream(folderStorageInfo);
        }

        private void DeleteLocal(long directoryId, long fileId, string storageName)
        {
            if (!_useLocal)
            {
                return;
            }

            var folderStorageInfo = GetFolderStorageInfo(directoryId, fileId, storageName);
            var service = _factory.Create(storageName);
            if (service.Exists(folderStorageInfo))
            {
                service.Delete(folderStorageInfo);
            }
        }

        /// <summary>
        /// Both ids go through the REST service's GetIdByExternal, so each call makes two remote
        /// requests.
        /// </summary>
        private FolderStorageInfo GetFolderStorageInfo(long directoryId, long fileId, string storageName)
        {
            return new FolderStorageInfo
            {
                FileId = Execute(c => c.GetIdByExternal(fileId.ToString())),
                FolderId = Execute(c => c.GetIdByExternal(directoryId.ToString())),
                StorageName = storageName
            };
        }

        /// <summary>
        /// Returns the local copy only if it matches the remote size; remote 2048 bytes against
        /// local 1024 deletes the local file and returns null. A remote size of 0 or a failed size
        /// request trusts the local copy.
        /// </summary>
        private Stream GetLocalStream(long directoryId, long fileId, string storageName)
        {
            if (!_useLocal)
            {
                return null;
            }

            var service = _factory.Create(storageName);
            var folderStorageInfo = GetFolderStorageInfo(directoryId, fileId, storageName);
            if (service.Exists(folderStorageInfo))
            {
                var size = Execute(c =>
                {
                    try
                    {
                        return c.GetSize(directoryId.ToString(), fileId.ToString(), storageName);
                    }
                    catch (Exception e)
                    {
                        _localLogger.Error(e.Message, e);
                    }

                    return 0L;
                });
                var localSize = service.GetSize(folderStorageInfo);

                if (size > 0 && localSize != size)
                {
                    try
                    {
                        service.Delete(folderStorageInfo);
                    }
                    catch (Exception e)
                    {
                        _localLogger.Error(e.Message, e);
                    }
                }
                else
                {
                    var file = service.Get(folderStorageInfo);
                    var getStream = file.Stream;

                    if (getStream != null)
                    {
                        return getStream;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Overwrites the local copy with the stream and rewinds it afterwards; the stream must be
        /// seekable.
        /// </summary>
        private void SetLocalStream(string storageName, Stream stream, FolderStorageInfo folderStorageInfo)
        {
            if (!_useLocal)
            {
                return;
            }

            if (stream != null)
            {
                var service = _factory.Create(storageName);
                if (service.Exists(folderStorageInfo))
                {
                    service.Delete(folderStorageInfo);
                }

                stream.Position = 0;
                service.Save(stream, folderStorageInfo);
                stream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Only stops the maintenance loop; the thread exits after its current pass and sleep.
        /// </summary>
        public void Dispose()
        {
            _isRun = false;
        }
    }
}
