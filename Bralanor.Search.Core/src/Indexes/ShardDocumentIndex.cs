/*
 * Spreads documents over several on-disk sub-indexes ("shards") and chooses each document's shard
 * from an MD5 hash of its external id. Every save is first appended to temp files in a Temp folder
 * (a write-ahead log) and then routed into the shards. A periodic executor flushes the shards once
 * the temp files hold more than a threshold of rows, and then drops those temp files. Loading is
 * lazy: the first IsReady read starts a background InitShard that constructs the shards, waits
 * until all of them are loaded and replays any temp files left from before. Saves hold _flushLock
 * for reading and a flush takes it for writing while it drains the temp list. Search queries every
 * shard in parallel, merges the results in shard-key order and can resolve external ids for the
 * returned page only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes
{
    public sealed class ShardDocumentIndex : IDocumentIndex, IDocumentIndexTerm, IDisposable
    {
        /// <summary>
        /// Temp sub-folder holding the ".idb" write-ahead files; InitShard replays whatever it
        /// finds there.
        /// </summary>
        private readonly string _folderNameTemp;
        /// <summary>
        /// Root folder of this index; when the settings carry a non-empty name, that name is
        /// appended as a sub-folder.
        /// </summary>
        private readonly string _folderName;
        /// <summary>
        /// Meta.sinfo holds the index name as UTF-8 text; InitShard reads it back, so a stored name
        /// replaces the one from the settings.
        /// </summary>
        private readonly string _fileNameInfo;
        /// <summary>
        /// Starts as the settings name and may be replaced in InitShard by the text stored in
        /// Meta.sinfo.
        /// </summary>
        private string _name;
        private readonly IShardSettings _shardSettings;
        private readonly IMorphology _morphology;
        private ITermRepository _termRepository;
        private readonly ILocalLogger _localLogger;
        /// <summary>
        /// Optional callback polled while temp files are replayed; when it returns true, every
        /// shard is flushed in the middle of the replay.
        /// </summary>
        private readonly Func<bool> _isMemoryOverflow;
        private readonly IWordSelector _wordSelector;
        /// <summary>
        /// Shards keyed by their upper-cased name; TryGet fills it under _sync, while most fan-out
        /// methods enumerate it without a lock.
        /// </summary>
        private readonly Dictionary<string, InternalDiskDocumentIndex> _indexes;

        /// <summary>
        /// Becomes true only at the end of an InitShard that did not end in Error, and Close clears
        /// it again.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// Created in InitShard and calls SyncIndexAsync every 50 seconds; it is disposed in Close
        /// and Dispose.
        /// </summary>
        private PeriodicExecutor _repeater;
        /// <summary>
        /// A periodic flush is skipped while the temp files hold 1000 rows or fewer in total, so
        /// 1000 rows skip and 1001 rows flush; Flush and Close pass ignoreCount to bypass this
        /// limit.
        /// </summary>
        private const int FlushThreshold = 1000;
        private string _errorMessage;
        /// <summary>
        /// Created lazily by EnsureWalFlusher on the first save outside Sync durability; Close
        /// swaps it out and disposes it.
        /// </summary>
        private Timer _walFlusher;
        /// <summary>
        /// Valid only when there is exactly one shard; it returns shard "0" through TryGet, which
        /// blocks until that shard is loaded or throws if it failed.
        /// </summary>
        internal InternalDiskDocumentIndex SingleShard
        {
            get
            {
                if (_shardCount != 1) throw new InvalidOperationException($"{_name}: the index has {_shardCount} shards");
                return TryGet(_folderName, "0");
            }
        }
        /// <summary>Max simultaneously running shard searches inside one index (default: processor count, at least 2).</summary>
        public static int MaxParallelShardSearch
        {
            // Volatile read and write let the static be changed at run time while searches read it
            // from other threads.
            get => Volatile.Read(ref _maxParallelShardSearch);
            // Values below one are clamped, so setting 0 or -5 stores 1.
            set => Volatile.Write(ref _maxParallelShardSearch, Math.Max(1, value));
        }
        /// <summary>
        /// For example, a single-core machine gets 2 and an 8-core machine gets 8.
        /// </summary>
        private static int _maxParallelShardSearch = Math.Max(2, Environment.ProcessorCount);

        /// <summary>
        /// Max shards loaded simultaneously during initialization (default: half the processor count, 1 to 4).
        /// Set to 1 to load shards sequentially during cold-start (cold-cache, HDD).
        /// </summary>
        public static int MaxParallelShardLoad
        {
            get => Volatile.Read(ref _maxParallelShardLoad);
            set => Volatile.Write(ref _maxParallelShardLoad, Math.Max(1, value));
        }
        /// <summary>
        /// Half the processor count, limited to between 1 and 4: 2 cores give 1, 8 cores give 4, 32
        /// cores also give 4.
        /// </summary>
        private static int _maxParallelShardLoad = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

        /// <summary>
        /// The constructor overwrites this default with ShardSettings.ShardCount.
        /// </summary>
        private int _shardCount = 16;
        /// <summary>
        /// Guards _indexes whenever TryGet or GetIndex looks up or adds a shard.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Holds the running init task; IsReady starts a new one only while this is null and
        /// _isReady is false.
        /// </summary>
        private Task _initShard;
        /// <summary>
        /// Makes the check-and-start in IsReady atomic, so concurrent callers start at most one
        /// init task at a time.
        /// </summary>
        private readonly object _lockLoadFile = new object();
        /// <summary>
        /// Source of document ids inside the current temp file; it starts at -1, so the first
        /// Increment yields 0, and GetTempFileDataBaseIncremental resets it for every new file.
        /// </summary>
        private readonly Sequence _sequence = new Sequence(-1);
        /// <summary>
        /// Per-shard-key batches that SaveLocal fills and then drains; entries are created on
        /// demand by GetGroup and never removed.
        /// </summary>
        private Dictionary<string, ShardDocumentBatch> _groups = new Dictionary<string, ShardDocumentBatch>(32);
        private readonly object _syncGroup = new object();
        // Temp-file durability mode. 'Sync' (default) preserves the fsync-per-Save
        // durability guarantee; other modes trade durability for throughput.
        public static TempDurability Durability { get; set; } = TempDurability.Sync;
        // Flush interval of the background writer when not in 'Sync' mode, ms.
        public static int TempAsyncFlushIntervalMs { get; set; } = 200;

        /// <summary>
        /// Temp files whose rows have already been routed into the shards but not yet flushed to
        /// disk; their total Count decides when a flush runs, and a successful flush drops them.
        /// </summary>
        private List<IFileDataBaseV2> _tempDocuments = new List<IFileDataBaseV2>();
        private readonly object _syncTemp = new object();
        /// <summary>
        /// Taken by every WAL writer and by the flush while it drains the temp list, so no write
        /// can land in a temp file while that file is being detached.
        /// </summary>
        private readonly object _lockIndex = new object();

        /// <summary>
        /// Each Save holds the read side for its whole write, and the flush takes the write side,
        /// so the drain waits for saves that are already in flight and blocks new ones.
        /// </summary>
        private readonly ReaderWriterLockSlim _flushLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
            // Serializes flushes: only one SyncIndexLocal at a time so tran files do not clash.
        private readonly object _flushSerial = new object();

        // Shared-disk WAL + group-commit: writes from all threads are batched into a
        // single FlushToDisk (≈ group-commit).
        private readonly ConcurrentQueue<WalRequest> _walQueue = new ConcurrentQueue<WalRequest>();
        /// <summary>
        /// Temp files written without fsync and waiting for the background FlushToDisk; the set
        /// keeps each file once however many writes it received.
        /// </summary>
        private readonly HashSet<FileDataBaseIncremental> _walDirty = new HashSet<FileDataBaseIncremental>();
        /// <summary>
        /// One caller's pending temp write; whichever thread drains the queue sets Error and then
        /// Done for every request in its batch.
        /// </summary>
        private sealed class WalRequest
        {
            public IList<IndexDocument> Documents;
            public bool Done;
            public Exception Error;
        }

        /// <summary>
        /// A temp file is rolled over once its MaxId exceeds 40000.
        /// </summary>
        private readonly int _maxTempCount = 40000;
        /// <summary>
        /// Current append target for temp writes; it is set to null after a replay, after a flush
        /// drain and on Drop, so the next write opens a new file.
        /// </summary>
        private FileDataBaseIncremental _lastTemp;

        #region Ctor

        /// <summary>
        /// Passes null for the word selector, so DefaultMorphology receives null and the main
        /// constructor falls back to IndexWordSelectorFast, with no logger.
        /// </summary>
        public ShardDocumentIndex(string folderName, string name) : this(new ShardSettings(folderName, name, null), null)
        {
        }

        public ShardDocumentIndex(IShardSettings shardSettings, IWordSelector wordSelector) : this(shardSettings,
            new DefaultMorphology(wordSelector), wordSelector, null
        )
        {
        }

        /// <summary>
        /// Creates an index on the shared morphology dictionary from the container core (placements are cached).
        /// </summary>
        internal static ShardDocumentIndex Create(IShardSettings shardSettings, IMorphology morphology,
            IWordSelector wordSelector, ILocalLogger localLogger, ITermRepository termRepository)
        {
            // _termRepository is assigned by the initializer after the constructor has run; shards
            // are only built later, in GetDiskDocumentIndex, which by then reads the assigned
            // repository.
            return new ShardDocumentIndex(shardSettings, morphology, wordSelector, localLogger)
            {
                _termRepository = termRepository
            };
        }

        public ShardDocumentIndex(IShardSettings shardSettings, IMorphology morphology, IWordSelector wordSelector,
            ILocalLogger localLogger, Func<bool> isMemoryOverflow = null
        )
        {
            // The shard count also sizes _indexes, and a value of 1 switches SaveLocal and
            // SingleShard to the single-shard path.
            _shardCount = (int)shardSettings.ShardCount;
            _indexes = new Dictionary<string, InternalDiskDocumentIndex>(_shardCount);
            _folderName = shardSettings.FolderName;
            if (!string.IsNullOrEmpty(shardSettings.Name))
            {
                _folderName = Path.Combine(_folderName, shardSettings.Name);
            }

            _name = shardSettings.Name;
            _shardSettings = shardSettings;
            _morphology = morphology;
            _localLogger = localLogger;
            _isMemoryOverflow = isMemoryOverflow;
            // Without a supplied selector, one is built over the morphology's dictionary.
            _wordSelector = wordSelector ?? new IndexWordSelectorFast(_morphology.Dictionary);
            // The index folder and its Temp sub-folder are created eagerly, so InitShard can
            // enumerate both without existence checks.
            if (!Directory.Exists(_folderName)) Directory.CreateDirectory(_folderName);
            _fileNameInfo = Path.Combine(_folderName, "Meta.sinfo");
            _folderNameTemp = Path.Combine(_folderName, "Temp");
            if (!Directory.Exists(_folderNameTemp))Directory.CreateDirectory(_folderNameTemp);
        }

        #endregion

        #region Interface

        /// <summary>
        /// Runs on the background task started by IsReady and moves IndexState through
        /// ReadRowsDisk, MapFromDisk, Reindex and TempLoad before it reaches Ready; any shard or
        /// replay failure leaves the state at Error and _isReady false.
        /// </summary>
        private void InitShard()
        {
            IndexState = IndexState.ReadRowsDisk;
            string[] tempFiles;
            // An existing Meta.sinfo takes precedence; otherwise the current name is written there
            // for later starts.
            if (File.Exists(_fileNameInfo))
            {
                _name = File.ReadAllText(_fileNameInfo, Encoding.UTF8);
            }
            else
            {
                SaveIndexInfo();
            }

            IndexState = IndexState.MapFromDisk;
            // Each entry found provides a sub-folder path and a shard name that TryGet registers.
            var indexDirectoryInfos = IndexFolderHelper.GetIndexData(_folderName, "Meta.info");
            foreach (var indexDirectoryInfo in indexDirectoryInfos)
            {
                try
                {
                    var pathSubFolder = indexDirectoryInfo.Path;
                    // Only construct; reads are postponed to the parallel wait below
                    TryGet(pathSubFolder, indexDirectoryInfo.Name,false);
                }
                catch (Exception e)
                {
                    // A failure while constructing one shard aborts the whole init: no waiting, no
                    // replay and no periodic flush.
                    IndexState = IndexState.Error;
                    _errorMessage = e.ToString();
                    _localLogger?.Error(e.Message,e);
                    return;
                }
            }

            IndexState = IndexState.Reindex;
            var shardErrors = new ConcurrentQueue<string>();
            // Each worker polls its shard every 10 ms until it is ready or reports Error;
            // MaxParallelShardLoad caps how many shards are waited on at once.
            Parallel.ForEach(_indexes.Values.ToList(), new ParallelOptions{MaxDegreeOfParallelism = MaxParallelShardLoad}, index =>
            {
                while (!index.IsReady)
                {
                    if (index.IndexState == IndexState.Error)
                    {
                        shardErrors.Enqueue(index.Name + ": " + index.ErrorMessage);
                        return; // Mark read errors
                    }

                    Thread.Sleep(10);
                }
            });
            // A failed shard must not silently come up EMPTY (would wipe the whole index on its next flush)
            if (!shardErrors.IsEmpty)
            {
                IndexState = IndexState.Error;
                _errorMessage = string.Join(Environment.NewLine, shardErrors);
                _localLogger?.Error(_name + ": shards are not loaded: " + _errorMessage);
                return;
            }
            TermStringPool.Clear();
            IndexState = IndexState.TempLoad;
            // Temp files left by an earlier run hold rows that were logged but never flushed into
            // the shards.
            tempFiles = Directory.GetFiles(_folderNameTemp, "*.idb");
            var flushDate = false;
            if (tempFiles.FastAny())
            {
                // Version checks are deferred while the temp files are replayed
                foreach (var shardIndex in _indexes.Values)
                    shardIndex.BeginDeferredVersionCheck();
                try
                {
                // Up to three files are replayed at once; rows go through SaveLocal only, not
                // SaveTemp, because they are already on disk in this temp file.
                Parallel.ForEach(tempFiles, new ParallelOptions { MaxDegreeOfParallelism = 3 }, file =>
                {
                    var fileInfo = new FileInfo(file);
                    var tempDataBase = new FileDataBaseIncremental(_folderNameTemp, fileInfo.Name.Replace(fileInfo.Extension, ""), _localLogger);
                    try
                    {
                        tempDataBase.Export(list =>
                        {
                            var data = list.Map();
                            SaveLocal(data,null);
                            // Under memory pressure every shard is flushed straight away, so the
                            // replayed rows leave memory before the rest of the file is read.
                            if (_isMemoryOverflow != null && _isMemoryOverflow())
                            {
                                Parallel.ForEach(_indexes.Values, index =>
                                {
                                    if (!index.SyncIndex(IndexState.Ready, true))
                                    {
                                        throw new InvalidOperationException($"Shard {index.Name} sync failed");
                                    }
                                });
                            }
                        });
                        lock (_syncTemp)
                        {
                            // A file over 100 MB (104857600 bytes) is flushed into the shards and
                            // dropped at once; a smaller file joins _tempDocuments and is dropped
                            // by the next successful flush.
                            if (fileInfo.Length > 104857600)// >100 MB
                            {
                                Parallel.ForEach(_indexes.Values, index =>
                                {
                                    if (!index.SyncIndex(IndexState.Ready, true))
                                    {
                                        throw new InvalidOperationException($"Shard {index.Name} sync failed");
                                    }
                                });
                                tempDataBase.Drop();
                                flushDate = true;
                            }
                            else
                            {
                                _tempDocuments.Add(tempDataBase);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed file sets Error, but the other files keep replaying; the state
                        // check after the loop then keeps the index from reaching Ready.
                        IndexState = IndexState.Error;
                        _errorMessage = e.ToString();
                        _localLogger?.Error(e.Message,e);
                    }
                });
                }
                finally
                {
                    // Runs even if the replay threw, so the shards always leave the deferred
                    // version-check mode they entered above.
                    foreach (var shardIndex in _indexes.Values)
                        shardIndex.EndDeferredVersionCheck();
                }
            }
            // New writes start a fresh temp file
            lock (_syncTemp)
            {
                // Replayed files stay in _tempDocuments until a flush drops them; only the append
                // target is reset.
                _lastTemp = null;
            }
            // The periodic flush is started even after a replay error, but SyncIndex only acts
            // while the state is Ready.
            _repeater = new PeriodicExecutor(SyncIndexAsync, new TimeSpan(0,0,0,50));
            _repeater.Start();
            if (IndexState != IndexState.Error)
            {
                IndexState = IndexState.Ready;
                _isReady = true;
            }
        }

        /// <summary>
        /// Adapter for PeriodicExecutor; the flush runs synchronously and a completed task is
        /// returned.
        /// </summary>
        internal Task SyncIndexAsync(CancellationToken cancellationToken)
        {
            SyncIndex();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only a Ready index flushes, so the periodic call does nothing during loading, after
        /// Close or after an error.
        /// </summary>
        internal void SyncIndex()
        {
            if (IndexState == IndexState.Ready)
            {
                SyncIndexLocal();
            }
        }

        /// <summary>
        /// Sums the rows of every pending temp file under _syncTemp; this sum is what gets compared
        /// with FlushThreshold.
        /// </summary>
        private long GetTempDocumentsCount()
        {
            lock (_syncTemp)
            {
                return _tempDocuments.Sum(x => x.Count);
            }
        }

        /// <summary>
        /// Flushes the shards and drops the temp files whose rows they now hold. The temp list is
        /// detached under the write lock and _lockIndex, and the lock is released before the slow
        /// shard sync, so saves can resume into a fresh temp file. If any shard fails to sync, the
        /// detached files are put back at the front of the list and the next flush retries them.
        /// _flushSerial keeps flushes from running at the same time.
        /// </summary>
        private void SyncIndexLocal(bool ignoreCount = false, IndexState indexState = IndexState.Ready)
        {
            // A periodic save can still be queued when Stop moves the state away from Ready.
            if (IndexState != indexState) return;
            // A cheap check without locks; the same condition is checked again under _syncTemp
            // before anything is detached.
            if (!ignoreCount && GetTempDocumentsCount() <= FlushThreshold) return;
            lock (_flushSerial)
            {
                List<IFileDataBaseV2> items;
                // Waits for every Save that holds the read lock to finish, so none of their rows
                // are half-written when the list is detached.
                _flushLock.EnterWriteLock();
                try
                {
                    lock (_lockIndex)
                    {
                        if (IndexState != indexState) return;
                        // If any shard is still loading, nothing is detached and the temp list
                        // stays as it was for a later attempt.
                        var indexes = _indexes.Values.Where(x => !x.IsReady).ToList();
                        if (indexes.FastAny())
                        {
                            _localLogger?.Warn("Can not sync index because index is not ready: " + string.Join(",",indexes.Select(x => x.Name)));
                            return;
                        }
                        lock (_syncTemp)
                        {
                            if (!ignoreCount && _tempDocuments.Sum(x => x.Count) <= FlushThreshold) return;// re-check under lock
                            items = _tempDocuments.ToList();
                            _tempDocuments.Clear();
                            _lastTemp = null; // The active file has just been drained, subsequent records can go into a new file
                        }
                    }
                }
                finally
                {
                    _flushLock.ExitWriteLock();
                }

                // This happens with ignoreCount when no temp file is pending: nothing to flush and
                // no GC.
                if (items.Count == 0) return;

                var flushed = false;
                try
                {
                    _localLogger?.Info("Start flush " + _name);
                    // A shard reporting failure throws; Parallel.ForEach wraps that in an
                    // AggregateException, which the catch below handles while flushed is still
                    // false.
                    Parallel.ForEach(_indexes.Values, index =>
                    {
                        if (!index.SyncIndex(indexState, true))
                        {
                            throw new InvalidOperationException($"Shard {index.Name} sync failed");
                        }
                    });
                    flushed = true;
                    // A temp file that cannot be dropped must go back to the queue, or its rows would be forgotten
                    var notDropped = new ConcurrentBag<IFileDataBaseV2>();
                    Parallel.ForEach(items, tempDocument =>
                    {
                        try
                        {
                            tempDocument.Drop();
                        }
                        catch (Exception e)
                        {
                            notDropped.Add(tempDocument);
                            _localLogger?.Error(_name + ": drop temp failed: " + e.Message, e);
                        }
                    });
                    if (!notDropped.IsEmpty)
                    {
                        lock (_syncTemp)
                        {
                            _tempDocuments.InsertRange(0, notDropped);
                        }
                    }
                    _localLogger?.Info($"End flush {_name} {items.Count}");
                }
                catch (Exception e)
                {
                    _localLogger?.Error(_name + ":" + e.Message, e);
                    // Items are put back only when the shard sync itself failed; inserting at the
                    // front keeps the oldest files first.
                    if (!flushed)
                    {
                        lock (_syncTemp)
                        {
                            _tempDocuments.InsertRange(0, items);
                        }
                    }
                }

                if (flushed)
                {
                    // Bring memory back to the post-flush level so the container sees the settled usage (single full GC).
                    GC.Collect(2, GCCollectionMode.Forced);
                }
            }
        }

        /// <summary>
        /// Writes the current name as UTF-8 to Meta.sinfo, replacing any earlier content.
        /// </summary>
        private void SaveIndexInfo()
        {
            File.WriteAllText(_fileNameInfo, _name, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the shared batch for a shard key and creates it on first use; concurrent saves
        /// to the same shard add into the same batch.
        /// </summary>
        internal ShardDocumentBatch GetGroup(string key)
        {
            lock (_syncGroup)
            {
                if (!_groups.TryGetValue(key, out var group))
                {
                    group = new ShardDocumentBatch(key, 100);
                    _groups[key] = group;
                }
                return group;
            }
        }

        /// <param name="isReady">False during init: postpone reads until the parallel wait in InitShard.
        /// Otherwise the call waits until the shard is loaded.</param>
        private InternalDiskDocumentIndex TryGet(string folder, string name, bool isReady = true)
        {
            var key = name.ToUpperInvariant();
            InternalDiskDocumentIndex index;
            lock (_sync)
            {
                if (!_indexes.TryGetValue(key, out index))
                {
                    index = GetDiskDocumentIndex(folder, key);
                    _indexes[key] = index;
                }
            }

            // With isReady false the loop is skipped and the shard is returned while it is still
            // loading.
            while(index != null && (!index.IsReady && isReady))
            {
                if (index.IndexState == IndexState.Error)
                {
                    throw new InvalidOperationException($"Shard {key} is not loaded: {index.ErrorMessage}");
                }
                Thread.Sleep(100);
            }
            return index;
        }

        /// <summary>
        /// Builds a shard that shares this index's morphology, term repository, word selector and
        /// logger.
        /// </summary>
        private InternalDiskDocumentIndex GetDiskDocumentIndex(string folder, string name)
        {
            return new InternalDiskDocumentIndex(folder, name, _morphology, _termRepository, _wordSelector, _localLogger);
        }

        public IndexState IndexState { get; private set; }
        /// <summary>
        /// Joins this index's own error with the message of each shard in Error, one per line; it
        /// returns an empty string when there is none.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                var error = new StringBuilder();
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    error.AppendLine(_errorMessage);
                }

                foreach (var indexDataBase in _indexes)
                {
                    if (indexDataBase.Value.IndexState == IndexState.Error)
                    {
                        error.AppendLine(indexDataBase.Value.ErrorMessage);
                    }
                }
                return error.ToString();
            }
        }
        /// <summary>
        /// Reading this property starts the lazy load. The fast path covers a loaded index, and any
        /// state ordered after Ready in the enum returns false without locking. Otherwise, under
        /// _lockLoadFile, the state is set to LoadIndex and, if no init task exists, InitShard is
        /// started, so the first caller gets false and must poll again.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (_isReady && IndexState == IndexState.Ready)
                {
                    return true;
                }
                if (IndexState > IndexState.Ready)
                {
                    return false;
                }

                lock (_lockLoadFile)
                {
                    if (_isReady && IndexState == IndexState.Ready)
                    {
                        return true;
                    }
                    if (IndexState > IndexState.Ready)
                    {
                        return false;
                    }
                    IndexState = IndexState.LoadIndex;
                    if (!_isReady && _initShard == null)
                    {
                        // The task catches every exception, so a failed load shows up as
                        // IndexState.Error instead of an unobserved task fault.
                        var task = new Task(() =>
                        {
                            try
                            {
                                InitShard();
                            }
                            catch(Exception e)
                            {
                                _localLogger?.Error(e.Message,e);
                                IndexState = IndexState.Error;
                            }
                            finally
                            {
                                _initShard = null; // The task completion flag must reset even after an error
                            }
                        });
                        task.Start();
                        _initShard = task;
                    }
                    return IndexState == IndexState.Ready;
                }
            }
        }
        public void AddFilter(List<DocumentFilter> items)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Runs a threshold-bound flush first and then clears each shard.
        /// </summary>
        public void Clear()
        {
            SyncIndexLocal();
            foreach (var index in _indexes)
            {
                index.Value.Clear();
            }
        }
        /// <summary>
        /// Forces a flush regardless of the threshold, then closes the shards. The timer is
        /// disposed before FlushWalDirty, so the final fsync pass is not joined by a timer
        /// callback. Setting the state to Close makes any later periodic SyncIndexLocal return
        /// early.
        /// </summary>
        public void Close()
        {
            SyncIndexLocal(true);
            foreach (var index in _indexes)
            {
                index.Value.Close();
            }
            Interlocked.Exchange(ref _walFlusher, null)?.Dispose();
            // Flush pending temp writes
            FlushWalDirty();
            lock (_syncTemp)
            {
                foreach (var dataBaseV2 in _tempDocuments)
                {
                    dataBaseV2.Close(false);
                }
            }
            _tempDocuments?.Clear();
            _repeater?.Dispose();
            _repeater = null;
            _isReady = false;
            IndexState = IndexState.Close;
        }

        /// <summary>
        /// The first call on a cold index starts loading through IsReady, waits 4 seconds and
        /// throws if loading has not finished. The write goes to the temp file before the shards,
        /// so a failing temp write throws before any shard sees the documents.
        /// </summary>
        public void Save(List<IndexDocument> items)
        {
            if (!IsReady && IndexState != IndexState.Sync)
            {
                Thread.Sleep(4000);
                // Provide a more informative message with the current index state and name
                if (!IsReady)
                {
                    throw new InvalidOperationException($"{_name} Index is not ready for save. State:{IndexState}");
                }
            }

            // Saves wait while the index is in ClearMemory and log once per 100 ms poll.
            while (IndexState == IndexState.ClearMemory)
            {
                _localLogger?.Info($"Sync: {_name}");
                Thread.Sleep(100);
            }
            // Hold the read lock through the whole save so a flush cannot drain the memory index past the writes
            _flushLock.EnterReadLock();
            try
            {
                SaveTemp(items, null);
                SaveLocal(items, null);
            }
            finally
            {
                _flushLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The shard is not computed here, so every shard receives the full id list; the list is
        /// materialised once rather than enumerated per shard.
        /// </summary>
        public void Delete(IEnumerable<string> externalIds)
        {
            var ids = externalIds as string[] ?? externalIds.ToArray();
            foreach (var index in _indexes)
            {
                index.Value.Delete(ids);
            }
        }
        /// <summary>
        /// Disposes each shard and the periodic executor; temp files and the WAL timer are handled
        /// by Close.
        /// </summary>
        public void Dispose()
        {
            foreach (var index in _indexes)
            {
                index.Value.Dispose();
            }
            _repeater?.Dispose();
        }
        /// <summary>
        /// Shards are dropped before the temp files, and both folders are deleted last; the state
        /// moves from StartDrop to Delete.
        /// </summary>
        public void Drop()
        {
            IndexState = IndexState.StartDrop;
            foreach (var index in _indexes)
            {
                index.Value.Drop();
            }
            lock (_syncTemp)
            {
                foreach (var dataBaseV2 in _tempDocuments)
                {
                    dataBaseV2.Drop();
                }
                _tempDocuments.Clear();
                _lastTemp = null;
            }
            FileIoHelper.Delete(_folderNameTemp);
            FileIoHelper.Delete(_folderName);
            IndexState = IndexState.Delete;
        }
        /// <summary>
        /// Concatenates the ids each shard reports as present.
        /// </summary>
        public List<string> Exists(IEnumerable<string> externalIds)
        {
            var result = new List<string>();
            var ids = externalIds as string[] ?? externalIds.ToArray();
            foreach (var index in _indexes)
            {
                result.AddRange(index.Value.Exists(ids));
            }
            return result;
        }
        /// <summary>
        /// Each shard exports into the target index on its own parallel worker, so the target
        /// receives concurrent calls.
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            Parallel.ForEach(_indexes.Values, index => index.Export(documentIndex));
        }

        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            throw new NotImplementedException();
        }
        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds, bool highlight = false)
        {
            throw new NotImplementedException();
        }
        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds)
        {
            throw new NotImplementedException();
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds)
        {
            throw new NotImplementedException();
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            throw new NotImplementedException();
        }

        public IDictionary<long, FindTermResult> FindGroup(string field, List<long> termIds, List<long> termIds2)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Concatenates the matches of every shard in dictionary enumeration order.
        /// </summary>
        public List<Term> FindTerms(string word)
        {
            var terms = new List<Term>();
            foreach (var indexDataBase in _indexes)
            {
                terms.AddRange(indexDataBase.Value.FindTerms(word));
            }
            return terms;
        }
        /// <summary>
        /// Queries every shard with the same ids and concatenates the results.
        /// </summary>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            var result = new List<IndexDocument>();
            var ids = externalIds as string[] ?? externalIds.ToArray();
            foreach (var index in _indexes)
            {
                result.AddRange(index.Value.Get((IEnumerable<string>)ids));
            }
            return result;
        }

        /// <summary>
        /// Merges the per-shard maps; if two shards return the same key, the shard enumerated later
        /// wins.
        /// </summary>
        public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
        {
            var result = new Dictionary<long, string>();
            var longs = ids as long[] ?? ids.ToArray();
            foreach (var index in _indexes.Values)
            {
                var part = index.GetExternalIds(longs);
                foreach (var kv in part) result[kv.Key] = kv.Value;
            }
            return result;
        }

        /// <summary>
        /// Stops asking further shards once enough documents are collected; for top 10, shards
        /// returning 6 and then 7 give 13, which Take trims to 10.
        /// </summary>
        public IEnumerable<IndexDocument> Get(int top)
        {
            var result = new List<IndexDocument>();
            foreach (var index in _indexes)
            {
                result.AddRange(index.Value.Get(top));
                if (result.Count >= top) break;
            }
            return result.Take(top);
        }
        /// <summary>
        /// The cast reaches the DocumentIndexBase overload that takes internal long ids.
        /// </summary>
        public IEnumerable<IndexDocument> Get(List<long> ids)
        {
            List<IndexDocument> result = new List<IndexDocument>();
            foreach (var index in _indexes)
            {
                result.AddRange(((DocumentIndexBase)index.Value).Get(ids));
            }
            return result;
        }
        /// <summary>
        /// The shard key is used as given, without upper-casing; a key that is not present yields
        /// null instead of an exception.
        /// </summary>
        public List<IndexDocument> Get(DocumentRequest request)
        {
            return ((DocumentIndexBase)GetIndex(request.Shard))?.Get(request);
        }

        /// <summary>
        /// A plain lookup under _sync that never creates a shard or waits for one to load.
        /// </summary>
        private InternalDiskDocumentIndex GetIndex(string shard)
        {
            InternalDiskDocumentIndex rdi = null;
            lock (_sync)
            {
                if (_indexes.ContainsKey(shard))
                {
                    rdi = _indexes[shard];
                }
            }
            return rdi;
        }
        /// <summary>
        /// Adds up the document counts of all shards.
        /// </summary>
        public long GetCount()
        {
            long count = 0;
            foreach (var index in _indexes)
            {
                count += index.Value.GetCount();
            }
            return count;
        }
        public List<long> GetExistsTermIds(List<long> termIds)
        {
            var result = new List<long>();
            foreach (var index in _indexes)
            {
                result.AddRange(index.Value.GetExistsTermIds(termIds));
            }
            return result;
        }
        public long GetFreqOfTerms(List<long> termIds)
        {
            long freqOfTerms = 0;
            foreach (var index in _indexes)
            {
                freqOfTerms += index.Value.GetFreqOfTerms(termIds);
            }
            return freqOfTerms;
        }
        /// <summary>
        /// Sums the per-shard IDF values of the terms.
        /// </summary>
        public double GetIdf(List<long> termIds)
        {
            double idf = 0;
            foreach (var index in _indexes)
            {
                idf += index.Value.GetIdf(termIds);
            }
            return idf;
        }
        /// <summary>
        /// Same sum as the list overload, with the term wrapped in a one-element list for each
        /// shard.
        /// </summary>
        public double GetIdf(long termId)
        {
            double idf = 0;
            foreach (var index in _indexes)
            {
                idf += index.Value.GetIdf(new List<long> { termId });
            }
            return idf;
        }
        public IIndexTermDocumentContainer GetIndex()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Collects the matching documents from all shards into one container.
        /// </summary>
        public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds)
        {
            var items = new List<IndexDocument>();
            var ids = externalIds as string[] ?? externalIds.ToArray();
            foreach (var index in _indexes.Values)
            {
                items.AddRange(index.Get((IEnumerable<string>)ids));
            }
            return new IndexTermDocumentContainer(items);
        }

        /// <summary>
        /// Returns the first non-null match in dictionary enumeration order, or null when no shard
        /// knows the word.
        /// </summary>
        public Term GetTerm(string word)
        {
            foreach (var indexDataBase in _indexes)
            {
                var term = indexDataBase.Value.GetTerm(word);
                if (term != null)
                {
                    return term;
                }
            }
            return null;
        }
        /// <summary>
        /// Aggregates the shard infos into one report: counts and sizes are summed, error messages
        /// are appended, and State ends up as the last shard's state. The index counts as ready
        /// only if every shard is in Ready.
        /// </summary>
        public IndexRepositoryInfo GetIndexInfo()
        {
            var qInfo = new TermRepositoryInfo
            {
                IsReady = true
            };
            var iInfo = new IndexRepositoryInfo
            {
                Name = _name,
                TermRepositoryInfo = qInfo,
                IsReady = _isReady
            };
            foreach (var index in _indexes)
            {
                var info = index.Value.GetIndexInfo();
                var dInfo = info.TermRepositoryInfo;
                if (dInfo != null)
                {
                    if (!info.IsReady && qInfo.IsReady)
                    {
                        qInfo.IsReady = false;
                    }
                    else
                    {
                        qInfo.ShardReady += 1;
                    }

                    qInfo.ErrorMessage += dInfo.ErrorMessage;
                    qInfo.WildCardCount += dInfo.WildCardCount;
                    qInfo.TreeItemCount += dInfo.TreeItemCount;
                    qInfo.Count += dInfo.Count;

                }

                iInfo.Total += info.Total;
                iInfo.LoadDocumentCount += info.LoadDocumentCount;
                iInfo.InMemoryTermCount += info.InMemoryTermCount;
                iInfo.State = info.State;
                if (info.State == IndexState.Ready)
                {
                    iInfo.ShardReady += 1;
                }
                else
                {
                    iInfo.IsReady = false;
                }
                iInfo.UniqueCount += info.UniqueCount;
                iInfo.TermCount += info.TermCount;
                iInfo.IndexSize += info.IndexSize;
                if (!string.IsNullOrEmpty(info.ErrorMessage))
                {
                    iInfo.ErrorMessage += Environment.NewLine + info.ErrorMessage;
                }
            }

            iInfo.ShardCount = _shardCount;
            // Progress is the share of ready shards; for example, 12 of 16 ready gives 1200/16 =
            // 75, and a fully ready index reports 100.
            iInfo.Progress = iInfo.IsReady ? 100 : _shardCount > 0 ? (iInfo.ShardReady*100)/_shardCount : 0;
            return iInfo;
        }

        /// <summary>
        /// Concatenates the terms returned by each shard.
        /// </summary>
        public List<Term> GetTerms(List<long> ids)
        {
            var temrs = new List<Term>();
            foreach (var index in _indexes)
            {
                temrs.AddRange(index.Value.GetTerms(ids));
            }
            return temrs;
        }

        /// <summary>
        /// Asks every shard to load the same term ids.
        /// </summary>
        public void LoadTerms(List<long> termIds)
        {
            foreach (var index in _indexes)
            {
                index.Value.LoadTerms(termIds);
            }
        }

        /// <summary>
        /// Shards are reindexed one after another; each is polled every 200 ms until it is ready,
        /// with no timeout.
        /// </summary>
        public void Reindex()
        {
            foreach (var index in _indexes)
            {
                var internalDiskDocumentIndex = index.Value;
                do
                {
                    if (internalDiskDocumentIndex.IsReady && internalDiskDocumentIndex.IndexState == IndexState.Ready)
                        break;
                    Thread.Sleep(200);
                } while (true);
                internalDiskDocumentIndex.Reindex();
            }
        }

        /// <summary>
        /// Array overload with the same readiness wait and lock protocol as the list Save.
        /// </summary>
        public void Save(IndexDocument[] items)
        {
            if (!IsReady && IndexState != IndexState.Sync)
            {
                Thread.Sleep(4000);
                // Provide a more informative message with the current index state and name
                if (!IsReady)
                {
                    throw new InvalidOperationException($"{_name} Index is not ready for save. State:{IndexState}");
                }
            }

            while (IndexState == IndexState.ClearMemory)
            {
                _localLogger?.Info($"Sync: {_name}");
                Thread.Sleep(100);
            }
            // Hold the read lock through the whole save so a flush cannot drain the memory index past the writes
            _flushLock.EnterReadLock();
            try
            {
                SaveTemp(null, items);
                SaveLocal(null, items);
            }
            finally
            {
                _flushLock.ExitReadLock();
            }
        }
        
        /// <summary>
        /// Routes documents into shards. With one shard everything goes to shard "0". Otherwise
        /// each document's UTF-16 external id is hashed with MD5, the hash is stored on the
        /// document, and a shard key derived from it picks a batch. After that every batch is
        /// drained in parallel, including batches that concurrent saves filled, and each non-empty
        /// drain is saved into its shard. When both inputs are given, the array wins.
        /// </summary>
        private void SaveLocal(List<IndexDocument> items, IndexDocument[] array)
        {
            if (_shardCount == 1)
            {
                // Single shard: no partitioning
                var sh = TryGet(_folderName, "0");
                if (array.FastAny())
                {
                    sh.Save(array);
                }
                else if (items.FastAny())
                {
                    sh.Save(items);
                }
            }
            else
            {
                // An empty call returns before a hasher is created or the batches are drained.
                if (!array.FastAny() && !items.FastAny()) return;
                // Each save uses its own hasher (MD5 is not thread-safe)
                using (var hashStats = MD5.Create())
                {
                    if (array.FastAny())
                    {
                        for (var i = 0; i < array.Length; i++)
                        {
                            var item = array[i];
                            var extIdBytes = Encoding.Unicode.GetBytes(item._externalId);
                            var hash = hashStats.ComputeHash(extIdBytes).ToStr();
                            item.Hash = hash;
                            // The same external id always hashes to the same key, so a re-saved
                            // document lands in the shard that already holds it.
                            var name = hash.GetShardIndex(1);
                            var group = GetGroup(name);
                            group.Add(item);
                        }
                    }
                    else if (items.FastAny())
                    {
                        foreach (var item in items)
                        {
                            var extIdBytes = Encoding.Unicode.GetBytes(item._externalId);
                            var hash = hashStats.ComputeHash(extIdBytes).ToStr();
                            item.Hash = hash;
                            var name = hash.GetShardIndex(1);
                            var group = GetGroup(name);
                            group.Add(item);
                        }
                    }
                }
                // Snapshot under _syncGroup, so groups added by concurrent saves do not disturb
                // the parallel loop.
                List<KeyValuePair<string, ShardDocumentBatch>> groups;
                lock (_syncGroup)
                {
                    groups = _groups.ToList();
                }
                Parallel.ForEach(groups, group =>
                {
                    // The first document for a new key creates that shard, and TryGet blocks until
                    // it is loaded.
                    var info = TryGet(_folderName, group.Key);
                    var array1 = group.Value.Get();
                    // The batch may already have been emptied by a concurrent save, so a null or
                    // empty drain is skipped.
                    if (array1?.Count > 0)
                    {
                        info.Save(array1);
                    }
                });
            }
        }

        // ASCII control chars an escaped doc payload can contain: CR, LF
        private static readonly char[] LineBreaks = { '\r', '\n' };

        // '!' is neither a Base64 char nor '@', so it marks a raw WAL line without base64 wrapping
        private static readonly byte[] WalLinePrefix = { (byte)'!' };
        /// <summary>
        /// Each WAL record ends with the platform newline encoded as UTF-8, which is 2 bytes on
        /// Windows and 1 elsewhere.
        /// </summary>
        private static readonly byte[] NewLineBytes = Encoding.UTF8.GetBytes(Environment.NewLine);

        /// <summary>
        /// Background writer outside 'Sync' mode: makes writes durable out of the request path. Started on
        /// demand (first non-Sync enqueue), so indexes that never use it do not
        /// spawn a timer which nothing would stop.
        /// </summary>
        private void EnsureWalFlusher()
        {
            if (Volatile.Read(ref _walFlusher) != null) return;
            var interval = Math.Max(10, TempAsyncFlushIntervalMs);
            var timer = new Timer(_ => FlushWalDirty(), null, Timeout.Infinite, Timeout.Infinite);
            if (Interlocked.CompareExchange(ref _walFlusher, timer, null) != null)
            {
                timer.Dispose(); // lost the race to another writer
            }
            else
            {
                timer.Change(interval, interval);
            }
        }

        /// <summary>
        /// Swaps out the dirty set under its lock and fsyncs outside it, so writers can mark files
        /// dirty during a slow flush. A failed fsync is only logged; the file is not marked dirty
        /// again.
        /// </summary>
        private void FlushWalDirty()
        {
            List<FileDataBaseIncremental> dirty;
            lock (_walDirty)
            {
                if (_walDirty.Count == 0) return;
                dirty = _walDirty.ToList();
                _walDirty.Clear();
            }
            foreach (var fileDataBase in dirty)
            {
                try
                {
                    fileDataBase.FlushToDisk();
                }
                catch (ObjectDisposedException)
                {
                } // file was drained/dropped meanwhile
                catch (Exception e)
                {
                    _localLogger?.Warn(_name + ": background fsync of temp failed: " + e.Message);
                }
            }
        }

        // Thread-safe batching and writing to a temp file is routed through a single WAL
        // writer. Durability mode (Durability) decides when fsync happens:
        //     Sync  — every call is persisted before returning (default);
        //     other — persisted in background every TempAsyncFlushIntervalMs (~200 ms).
        /// <summary>
        /// Append-only temp write; a failed write fails the save.
        /// </summary>
        private void SaveTemp(List<IndexDocument> items, IndexDocument[] array)
        {
            // _flushLock - external, taken in Save
            var documents = items.FastAny() ? items :
                array.FastAny() ? (IList<IndexDocument>)array : null;
            if (documents == null) return;
            // A failed temp write fails the save: pretending success would lose documents silently
            var request = new WalRequest { Documents = documents };
            _walQueue.Enqueue(request);
            lock (_lockIndex) // single-writer: _sequence and the file record set
            {
                // Another thread already drained our request while waiting for the lock
                if (!request.Done) ProcessWalQueue();
            }
            if (request.Error != null) ExceptionDispatchInfo.Capture(request.Error).Throw();
        }

        /// <summary>
        /// Runs under _lockIndex. It drains the whole queue, assigns ids and serialises each
        /// request, and appends the records without fsync. Under Sync durability each touched file
        /// is then fsynced once per batch; otherwise the files are marked dirty for the timer. One
        /// exception fails every request in the batch, including requests already written before
        /// it.
        /// </summary>
        private void ProcessWalQueue()
        {
            var batch = new List<WalRequest>();
            while (_walQueue.TryDequeue(out var s))
            {
                batch.Add(s);
            }

            if (batch.Count == 0) return;

            Exception error = null;
            try
            {
                var files = new List<FileDataBaseIncremental>(2);
                foreach (var request in batch)
                {
                    var tempDataBase = GetTempFileDataBaseIncremental();
                    FillData(request.Documents);
                    tempDataBase.WriteNoSync(request.Documents);
                    // A batch usually touches one file, or two when a rollover happens in the
                    // middle of the batch, hence the small list.
                    if (!files.Contains(tempDataBase)) files.Add(tempDataBase);
                }

                if (Durability == TempDurability.Sync)
                {
                    foreach (var fileDataBase in files) fileDataBase.FlushToDisk();
                }
                else
                {
                    lock (_walDirty)
                    {
                        foreach (var file in files) _walDirty.Add(file);
                    }

                    EnsureWalFlusher();
                }
            }
            catch (Exception e)
            {
                _localLogger?.Error(_name + ": write to temp failed: " + e.Message, e);
                error = e;
            }

            foreach (var request in batch)
            {
                request.Error = error;
                // Done is set after Error, and the waiting thread reads both only after it has
                // taken _lockIndex itself.
                request.Done = true;
            }
        }

        /// <summary>
        /// The rollover is checked once per request, not per record, so one large request can push
        /// a file past 40000 records. A new file gets a GUID name and joins _tempDocuments straight
        /// away, so the next flush drops it together with the others.
        /// </summary>
        private FileDataBaseIncremental GetTempFileDataBaseIncremental()
        {
            lock (_syncTemp)
            {
                if (_lastTemp == null || _lastTemp.MaxId > _maxTempCount)
                {
                    _lastTemp = new FileDataBaseIncremental(_folderNameTemp, Guid.NewGuid().ToString(), _localLogger);
                    _tempDocuments.Add(_lastTemp);
                    // 0-based: the first record gets id 0
                    _sequence.SetCount(-1);
                }
                return _lastTemp;
            }
        }

        /// <summary>
        /// Runs in parallel over the documents, so ids follow completion order, not list position.
        /// Documents without fields get no id and no FileRow. A payload without CR or LF becomes
        /// '!' + UTF-8 + newline; for example, "abc" on Windows becomes 1 + 3 + 2 = 6 bytes. A
        /// payload containing CR or LF is base64-encoded from its UTF-8 bytes instead, so the
        /// record stays on one line.
        /// </summary>
        private void FillData(IEnumerable<IndexDocument> items)
        {
            // Encoding is stateless: a shared instance instead of a fresh one per document
            var unicodeEncoding = Encoding.UTF8;
            Parallel.ForEach(items, indexDocument =>
            {
                if(!indexDocument._fields.FastAny()) return;
                indexDocument._id = _sequence.Increment();
                var docs = new IndexDocumentData(indexDocument);
                var docData = docs.Serialize();
                byte[] bytes;
                // A field value may hold CR/LF; an escaped payload must keep its WAL line whole,
                // so such records are base64-wrapped and read back by the old framing path
                if (docData.IndexOfAny(LineBreaks) < 0)
                {
                    bytes = new byte[unicodeEncoding.GetByteCount(docData) + WalLinePrefix.Length + NewLineBytes.Length];
                    var offset = 0;
                    WalLinePrefix.CopyTo(bytes, 0);
                    offset += WalLinePrefix.Length;
                    offset += unicodeEncoding.GetBytes(docData, 0, docData.Length, bytes, offset);
                    NewLineBytes.CopyTo(bytes, offset);
                }
                else
                {
                    var docDataBytes = unicodeEncoding.GetBytes(docData);
                    bytes = unicodeEncoding.GetBytes(Convert.ToBase64String(docDataBytes) + Environment.NewLine);
                }
                indexDocument.FileRow = new FileRow
                {
                    id = indexDocument._id,
                    bytes = bytes
                };
            });
        }

        /// <summary>
        /// The last id handed out in the current temp file, or -1 before the first write after a
        /// reset.
        /// </summary>
        public long Sequence()
        {
            return _sequence.Count;
        }

        public long SizeOf()
        {
            return -1;
        }

        /// <summary>
        /// Waits while the index is in Sync state and returns an empty result with IsReady false if
        /// the index is not loaded. With paging, each shard is asked for offset+size hits from
        /// position 0, because the page can only be cut after all shards are merged.
        /// </summary>
        public TopFieldDocsShard Search(SearchQueryRequest request)
        {
            var res = new TopFieldDocsShard
            {
                ShardResult = new List<TopFieldDocs>()
            };
            while (IndexState == IndexState.Sync)
            {
                Thread.Sleep(100);
            }

            if (!IsReady)
            {
                return res;
            }

            res.IsReady = true;

            // Without highlighting, ordering or filters the external ids are resolved only for the
            // returned page after merging the shard results, instead of during the search.
            var deferExternalIds = request.Size.HasValue
                                    && !request.ShowHighlight
                                    && string.IsNullOrEmpty(request.OrderField)
                                    && !request.NeedFilterByDateDocuments
                                    && request.Filter == null;

            var sync = new object();
            var found = new List<ShardSearchResult>(_indexes.Count);
            try
            {
                // Lexis dictionary is lazy: concurrent shard processors would otherwise load the same word in parallel.
                // Warm up single-threaded here so the shard searches run lock-free.
                IndexSearcherHelper.WarmUpLexis(_morphology, request.Query);
            }
            catch (Exception warmEx)
            {
                _localLogger?.Error("Morphology warm up failed: " + warmEx.Message, warmEx);
            }
            // MaxParallelShardSearch throttles the shard searches.
            Parallel.ForEach(_indexes, new ParallelOptions { MaxDegreeOfParallelism = MaxParallelShardSearch }, item =>
            {
                try
                {
                    var request1 = request.Clone();
                    if (request.Size.HasValue)
                    {
                        // Each shard returns offset+size because the page is only known after merging all shards
                        request1.Offset = 0;
                        // For example, Offset 20 with Size 10 asks every shard for its top 30.
                        request1.Size = request.Offset + request.Size;
                    }
                    else
                    {
                        request1.Size = null;
                    }

                    request1.DeferExternalIds = deferExternalIds;
                    _localLogger?.Debug("Search start:" + item.Key);
                    var resultShard = item.Value.Search(request1);
                    var totalHits = 0;
                    foreach (var queryResult in resultShard.ShardResult)
                    {
                        queryResult.Shard = item.Key;
                        totalHits += queryResult.TotalHits;
                    }
                    _localLogger?.Info($"Search end:{item.Key};totalHits {totalHits}");
                    lock (sync)
                    {
                        found.Add(new ShardSearchResult(item.Key, item.Value, resultShard.ShardResult));
                    }
                }
                catch (Exception e)
                {
                    _localLogger?.Error("Error:" + item.Key, e);
                    // Rethrowing makes Parallel.ForEach raise an AggregateException, so a single
                    // failing shard fails the whole search.
                    throw;
                }
            });

            // Stable order so results are reproducible across runs (shard keys are unique).
            found.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            foreach (var shardSearchResult in found)
            {
                res.ShardResult.AddRange(shardSearchResult.Docs);
            }

            if (deferExternalIds)
            {
                // The resolution window covers the hits up to the end of the requested page; for
                // Offset 20 and Size 10 it is 30.
                ResolveDeferredExternalIds(found, request.Offset + request.Size.Value);
            }

            return res;
        }

        /// <summary>
        /// Loads external ids only for the documents within the first <paramref name="need"/> hits. Documents whose
        /// external id can no longer be resolved (erased by a concurrent change) are removed from the results.
        /// </summary>
        private void ResolveDeferredExternalIds(List<ShardSearchResult> found, int need)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var batches = new List<(InternalDiskDocumentIndex index, TopFieldDocs docs, List<long> ids)>();
                var left = need;
                foreach (var shardSearchResult in found)
                {
                    foreach (var queryResult in shardSearchResult.Docs)
                    {
                        if (left <= 0) break;
                        if (queryResult?.FoundDocs == null) continue;
                        List<long> ids = null;
                        foreach (var shortDocs in queryResult.FoundDocs.Values)
                        {
                            if (left <= 0) break;
                            left--;
                            if (!queryResult.ExternalIdsDeferred || shortDocs.ExternalId != null) continue;
                            (ids ?? (ids = new List<long>())).Add(shortDocs.Id);
                        }
                        if (ids != null) batches.Add((shardSearchResult.Index, queryResult, ids));
                    }
                }
                if (batches.Count == 0) break;
                var missing = 0;
                // The lookups run in parallel (same cap as the per-shard searches): on a disk-backed shard each lookup is a random read.
                Parallel.ForEach(batches, new ParallelOptions { MaxDegreeOfParallelism = MaxParallelShardSearch }, item =>
                {
                    // A null lookup result counts as all ids missing, so every document in that
                    // batch is removed.
                    var extIds = item.index.GetExternalIds(item.ids);
                    foreach (var id in item.ids)
                    {
                        if (extIds != null && extIds.TryGetValue(id, out var extId) && extId != null)
                        {
                            // Each batch owns its own TopFieldDocs, so the parallel workers change
                            // different dictionaries.
                            item.docs.FoundDocs[id].ExternalId = extId;
                        }
                        else
                        {
                            item.docs.FoundDocs.Remove(id);
                            Interlocked.Increment(ref missing);
                        }
                    }
                });
                // Another pass is needed only when removals have pulled further documents into the
                // window.
                if (missing == 0) break;
            }
            // Defensive: a doc left without its external id is dropped.
            foreach (var shardSearchResult in found)
            {
                foreach (var queryResult in shardSearchResult.Docs)
                {
                    if (queryResult?.FoundDocs == null || !queryResult.ExternalIdsDeferred) continue;
                    List<long> missing = null;
                    foreach (var shortDocs in queryResult.FoundDocs.Values)
                    {
                        if (shortDocs.ExternalId == null) (missing ?? (missing = new List<long>())).Add(shortDocs.Id);
                    }
                    if (missing != null)
                    {
                        foreach (var id in missing) queryResult.FoundDocs.Remove(id);
                    }
                    // After this pass the result counts as resolved, so later readers can trust
                    // every ExternalId it still holds.
                    queryResult.ExternalIdsDeferred = false;
                }
            }
        }

        /// <summary>
        /// Ties a shard's key and index to its results, so deferred ids can be looked up on the
        /// same shard after merging; null results become an empty list.
        /// </summary>
        private sealed class ShardSearchResult
        {
            public readonly string Key;
            public readonly InternalDiskDocumentIndex Index;
            public readonly List<TopFieldDocs> Docs;
            public ShardSearchResult(string key, InternalDiskDocumentIndex index, List<TopFieldDocs> docs)
            {
                Key = key;
                Index = index;
                Docs = docs ?? new List<TopFieldDocs>(0);
            }
        }

        public void CopyTo(IDocumentIndex documentIndex)
        {
            throw new NotImplementedException();
        }


        public void Stream(Stream stream, string type)
        {
            throw new NotImplementedException();
        }

        public void Export(Stream stream)
        {
            throw new NotImplementedException();
        }

        public void Import(Stream stream)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Forces a flush regardless of FlushThreshold; like the periodic flush, it does nothing
        /// unless the index is Ready.
        /// </summary>
        public void Flush()
        {

            SyncIndexLocal(true);
        }
    }
}
