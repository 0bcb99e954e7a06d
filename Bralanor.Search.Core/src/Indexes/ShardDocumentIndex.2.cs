/*
 * Spreads documents over a set of disk-backed shard indexes and keeps a write-ahead copy of every
 * saved batch in incremental temp files under a Temp subfolder. Loading is lazy: the first IsReady
 * check queues InitShard. InitShard reads the stored name, opens each shard folder found on disk
 * and waits for the shards. It then replays leftover temp files into them and starts a 30-second
 * repeater that calls SyncIndex. A save first writes serialized rows to the current temp file,
 * then routes the documents to shards, by an MD5 of the external id when more than one shard is
 * configured. A flush syncs every shard and then drops the temp files; reads and statistics fan
 * out over the loaded shards and merge or sum their answers, with IndexState coordinating load,
 * save, flush and search.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Queues;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes;

/// <summary>
/// Implements both the document and the term index contracts by delegating to a dictionary of
/// InternalDiskDocumentIndex shards; it keeps only temp files and pending per-shard batches of its
/// own.
/// </summary>
public sealed class ShardDocumentIndex : IDocumentIndex, IDocumentIndexTerm
{
    /// <summary>
    /// Holds the write-ahead .idb files; created by the constructor, scanned by InitShard and
    /// deleted by Drop.
    /// </summary>
    private readonly string _folderNameTemp;
    private readonly string _folderName;
    /// <summary>
    /// Meta.sinfo holds the index name as UTF-8 text; InitShard reads it into _name or writes it
    /// when absent.
    /// </summary>
    private readonly string _fileNameInfo;
    /// <summary>
    /// Not readonly because InitShard replaces it with the name stored in Meta.sinfo.
    /// </summary>
    private string _name;
    private readonly IShardSettings _shardSettings;
    private readonly IMorphology _morphology;
    private readonly ILocalLogger _localLogger;
    /// <summary>
    /// Optional check used during temp replay; when it returns true, every shard is synced after
    /// each exported chunk.
    /// </summary>
    private readonly Func<bool> _isMemoryOverflow;
    private readonly IWordSelector _wordSelector;
    /// <summary>
    /// The default of 16 is always replaced in the constructor; a value of 1 makes SaveLocal write
    /// everything to shard "0" without hashing.
    /// </summary>
    private int _shardCount = 16;

    /// <summary>
    /// Keyed by the upper-cased shard name that TryGet builds; entries are added only in TryGet,
    /// under _sync.
    /// </summary>
    private readonly Dictionary<string, InternalDiskDocumentIndex> _indexes;
    private readonly object _sync = new();
    /// <summary>
    /// Makes the decision to queue InitShard happen on one thread at a time, so concurrent IsReady
    /// calls queue a single load task.
    /// </summary>
    private readonly object _lockLoadFile = new();
    
    /// <summary>
    /// Set only at the end of an InitShard that recorded no error, and cleared by Close.
    /// </summary>
    private bool _isReady;

    /// <summary>
    /// Starts at -1; FillData increments it to give each document its row id, and
    /// GetTempFileDataBaseIncremental sets it back to -1 whenever a new temp file is started.
    /// </summary>
    private readonly Sequence _sequence = new(-1);

    /// <summary>
    /// Used only by FastSave to collect batches from several threads so that one thread can write
    /// them together.
    /// </summary>
    private readonly ConcurrentQueue<ThreadShardInfo> _concurrentQueue = new();
    private readonly object _saveSync = new();
    private readonly object _lockTreadExSync = new();
    /// <summary>
    /// Maps a managed thread id to the exception from a failed FastSave write, so each thread whose
    /// batch took part rethrows it in CheckThreadExceptions.
    /// </summary>
    private readonly Dictionary<int, Exception> _threads = new();
    /// <summary>
    /// Pending documents per shard key; GetGroup creates entries and SaveLocal drains them.
    /// </summary>
    private Dictionary<string, ShardDocumentBatch> _groups = new(32);
    private readonly object _syncGroup = new();
    /// <summary>
    /// Created by InitShard to call SyncIndex every 30000 ms; stopped by Close and Dispose.
    /// </summary>
    private TaskRepeater _repeater;
    /// <summary>
    /// Set when InitShard fails; ErrorMessage puts it before the shard errors.
    /// </summary>
    private string _errorMessage;
    /// <summary>
    /// The queued load task; it is non-null while a load is pending and reset in the task's finally
    /// block.
    /// </summary>
    private Task _initShard;

    /// <summary>
    /// Temp files whose rows have not yet been flushed into the shards; SyncIndexLocal takes and
    /// drops them after syncing.
    /// </summary>
    private List<IFileDataBaseV2> _tempDocuments = new();
    private readonly object _syncTemp = new();
    /// <summary>
    /// The temp file that receives new writes; null makes the next write open a fresh file.
    /// </summary>
    private FileDataBaseIncremental _lastTemp;
    /// <summary>
    /// Shared by Save and SyncIndexLocal so that no batch is written while a flush syncs shards and
    /// drops temp files.
    /// </summary>
    private readonly object _lockIndex = new();
    /// <summary>
    /// When the current temp file's MaxId goes above 40000, a new file is started.
    /// </summary>
    private readonly int _maxTempCount = 40000;
    
    /// <summary>
    /// Builds default settings from the folder and name, with an IndexWordSelector.
    /// </summary>
    public ShardDocumentIndex(string folderName, string name) : this(
        new ShardSettings(folderName, name),
        new IndexWordSelector())
    {
    }
    
    /// <summary>
    /// Wraps the same selector in a DefaultMorphology, with no logger and no memory check.
    /// </summary>
    public ShardDocumentIndex(IShardSettings shardSettings, IWordSelector wordSelector)
        : this(shardSettings, new DefaultMorphology(wordSelector), wordSelector, null)
    {
    }

    /// <summary>
    /// Creates the index folder and its Temp subfolder but loads nothing; loading begins from the
    /// first IsReady call.
    /// </summary>
    public ShardDocumentIndex(IShardSettings shardSettings, IMorphology morphology, IWordSelector wordSelector, ILocalLogger localLogger, Func<bool> isMemoryOverflow = null)
    {
        // The cast value also sets the initial capacity of the shard dictionary.
        _shardCount = (int)shardSettings.ShardCount;
        _indexes = new Dictionary<string, InternalDiskDocumentIndex>(_shardCount);

        _folderName = shardSettings.FolderName;
        // Example: folder "data" with name "orders" gives "data/orders"; an empty name keeps
        // "data".
        if (!string.IsNullOrEmpty(shardSettings.Name))
            _folderName = Path.Combine(_folderName, shardSettings.Name);

        _name = shardSettings.Name;
        _shardSettings = shardSettings;
        _morphology = morphology;
        _localLogger = localLogger;
        _isMemoryOverflow = isMemoryOverflow;
        // Only the word selector gets a default here; a null morphology or logger is kept as null.
        _wordSelector = wordSelector ?? new IndexWordSelector();
        if (!Directory.Exists(_folderName))
            Directory.CreateDirectory(_folderName);

        _fileNameInfo = Path.Combine(_folderName, "Meta.sinfo");
        _folderNameTemp = Path.Combine(_folderName, "Temp");
        if (!Directory.Exists(_folderNameTemp))
            Directory.CreateDirectory(_folderNameTemp);
    }

    /// <summary>
    /// Runs on the load queue and moves IndexState through ReadRowsDisk, MapFromDisk, Reindex and
    /// TempLoad so callers can see progress. A failing step sets Error and leaves _isReady false.
    /// </summary>
    private void InitShard()
    {
        IndexState = IndexState.ReadRowsDisk;
        // A stored name overrides the one given to the constructor; if the file is missing, it is
        // created from the current name.
        if (File.Exists(_fileNameInfo))
        {
            var data = File.ReadAllText(_fileNameInfo, Encoding.UTF8);
            _name = data;
        }
        else
            SaveIndexInfo();

        IndexState = IndexState.MapFromDisk;
        // Lists the shard folders under the index folder; each is opened from its own path without
        // waiting for readiness, and the next loop waits for them.
        var indexes = IndexFolderHelper.GetIndexData(_folderName, "Meta.info");

        foreach (var fileDirectoryInfo in indexes)
        {
            try
            {
                var path = fileDirectoryInfo.Path;
                TryGet(path, fileDirectoryInfo.Name, false);
            }
            catch (Exception ex)
            {
                IndexState = IndexState.Error;
                _errorMessage = ex.ToString();
                _localLogger?.Error(ex.Message, ex);
                return;
            }
        }

        IndexState = IndexState.Reindex;

        // Polls each shard once a second; a shard that reports an error message ends the load with
        // state Error before the temp files are touched.
        foreach (var indexPair in _indexes)
        {
            var localIndex = indexPair.Value;
            while (!localIndex.IsReady)
            {
                Thread.Sleep(1000);
                if (!string.IsNullOrEmpty(localIndex.ErrorMessage))
                {
                    IndexState = IndexState.Error;
                    return;
                }
            }
        }

        IndexState = IndexState.TempLoad;
        // Leftover .idb files hold rows written by SaveTemp whose files were not dropped by a
        // flush; they must reach the shards again.
        var filesDb = Directory.GetFiles(_folderNameTemp, "*.idb");
        var flushDate = false;
        if (filesDb.FastAny())
        {
            // At most three temp files are replayed at the same time.
            Parallel.ForEach(filesDb, new ParallelOptions { MaxDegreeOfParallelism = 3 }, file =>
            {
                var fileInfo = new FileInfo(file);

                // The base name drops the extension, so "x.idb" reopens the database named "x".
                var tempDocument = new FileDataBaseIncremental(_folderNameTemp, fileInfo.Name.Replace(fileInfo.Extension, ""), _localLogger);
                try
                {
                    // Rows come back in chunks; each chunk is mapped to documents and routed
                    // through SaveLocal only, since these rows are already in this temp file.
                    tempDocument.Export(list =>
                    {
                        var documents = list.Map(false);
                        SaveLocal(documents, null);

                        if (_isMemoryOverflow?.Invoke() == true)
                            Parallel.ForEach(_indexes.Values, index => { index.SyncIndex(IndexState.Ready, true); });
                    });
                    
                    lock (_syncTemp)
                    {
                        // 104857600 bytes is 100 MiB. A larger file is synced into all shards at
                        // once and dropped; a smaller one stays pending, and the last one handled
                        // becomes the write target.
                        if (fileInfo.Length > 104857600)
                        {
                            Parallel.ForEach(_indexes.Values, index => { index.SyncIndex(IndexState.Ready, true); });
                            tempDocument.Drop();
                            flushDate = true;
                        }
                        else
                        {
                            _tempDocuments.Add(tempDocument);
                            _lastTemp = tempDocument;
                        }
                    }
                }
                catch (Exception ex)
                {
                    IndexState = IndexState.Error;
                    _errorMessage = ex.ToString();
                    _localLogger?.Error(ex.Message, ex);
                    return;
                }
            });
        }

        // The repeater starts even after a replay error, but SyncIndex does nothing unless the
        // state is Ready.
        _repeater = new TaskRepeater(SyncIndex, 30000, _localLogger);
        _repeater.Start();
        
        // Ready and _isReady are set only if no earlier step set the state to Error.
        if(IndexState != IndexState.Error)
        {
            IndexState = IndexState.Ready;
            _isReady = true;
        }
    }

    /// <summary>
    /// Repeater callback; flushing only in Ready keeps it out of load, close, drop and an ongoing
    /// sync.
    /// </summary>
    internal void SyncIndex()
    {
        if (IndexState == IndexState.Ready)
            SyncIndexLocal();
    }

    /// <summary>
    /// Flushes pending temp rows when their total exceeds 1000 or when ignoreCount is set, and only
    /// if the state equals indexState. Example: files with 600 and 500 rows give 1100 and flush;
    /// 900 waits unless Flush or Clear forces it.
    /// </summary>
    private void SyncIndexLocal(bool ignoreCount = false, IndexState indexState = IndexState.Ready)
    {
        if (IndexState != indexState)
            return;

        List<IFileDataBaseV2> copy = new();
        // Summed over all pending temp files outside the lock as a quick check; the same test is
        // applied again under _syncTemp before the list is taken.
        var tempCount = _tempDocuments.Sum(x => x.Count);
        if (tempCount > 1000 || ignoreCount)
        {
            lock (_syncTemp)
            {
                if (tempCount > 1000 || ignoreCount)
                {
                    // Takes a snapshot, then clears the list and _lastTemp, so saves made during
                    // this flush go to a new file rather than to one about to be dropped.
                    copy = _tempDocuments.ToList();
                    _lastTemp = null;
                    _tempDocuments.Clear();
                }
            }
        }

        if (copy.Count > 0)
        {
            // Save holds the same lock, so no batch is routed into the shards between their sync
            // and the dropping of the snapshot files.
            lock (_lockIndex)
            {
                if (IndexState == indexState)
                    try
                    {
                        var count = copy.Count;
                        if (count == 0) return;

                        _localLogger?.Info("Start flush " + _name);
                        // Sync makes Search wait, and lets Save skip its readiness wait so that it
                        // queues on _lockIndex instead.
                        IndexState = IndexState.Sync;
                        var acc = _indexes.Values.Where(x => !x.IsReady)
                            .ToList();
                        // If any shard is not ready, the previous state is restored and the flush
                        // is abandoned with a warning that names those shards.
                        if (acc.FastAny())
                        {
                            IndexState = indexState;
                            _localLogger?.Warn("Can not sync index because index is not ready: " + string.Join(",", acc.Select(x => x.Name)));
                            return;
                        }

                        // Shards are synced before the temp files are dropped, so rows are
                        // persisted in the shards before their write-ahead copy is removed.
                        Parallel.ForEach(_indexes.Values,
                            index => { index.SyncIndex(indexState, true); });

                        Parallel.ForEach(copy,
                            tempDocument => { tempDocument.Drop(); });

                        var count2 = copy.Count;
                        IndexState = indexState;

                        // Forces a full generation-2 collection after a flush that handled files.
                        if(count2 > 0)
                            GC.Collect(2, GCCollectionMode.Forced);

                        _localLogger?.Info($"End flush {_name} {count2}");
                        copy.Clear();
                    }
                    catch (Exception e)
                    {
                        // Errors are logged with the index name and not rethrown; the finally
                        // block always restores the expected state.
                        _localLogger?.Error(_name + ":" + e.Message, e);
                    }
                    finally
                    {
                        IndexState = indexState;
                    }
            }
        }
    }

    private void SaveIndexInfo()
    {
        File.WriteAllText(_fileNameInfo, _name, Encoding.UTF8);
    }

    /// <summary>
    /// Returns the pending batch for a shard key, creating it under _syncGroup with the value 100
    /// passed to ShardDocumentBatch.
    /// </summary>
    internal ShardDocumentBatch GetGroup(string key)
    {
        lock (_syncGroup)
        {
            if (!_groups.ContainsKey(key))
            {
                var group = new ShardDocumentBatch(key, 100);
                _groups[key] = group;
                return group;
            }

            return _groups[key];
        }
    }
    
    /// <summary>
    /// Looks up a shard in the root index folder and waits until it is ready.
    /// </summary>
    private InternalDiskDocumentIndex TryGet(string name)
    {
        return TryGet(_folderName, name);
    }

    /// <summary>
    /// Upper-cases the name, so "a1" and "A1" share the shard "A1". It creates the shard with
    /// double-checked locking, fetches an existing one under _sync, and when isReady is true sleeps
    /// in 100 ms steps until the shard is ready.
    /// </summary>
    private InternalDiskDocumentIndex TryGet(string folder, string name, bool isReady = true)
    {
        var key = name.ToUpperInvariant();
        InternalDiskDocumentIndex index = null;

        if (!_indexes.ContainsKey(key))
        {
            lock (_sync)
            {
                if (!_indexes.ContainsKey(key))
                {
                    index = GetDiskDocumentIndex(folder, key);
                    _indexes[key] = index;
                }
            }
        }

        // Reached when the shard already existed or another thread created it between the checks.
        if (index == null && _indexes.ContainsKey(key))
            lock (_sync)
            {
                index = _indexes[key];
            }

        while (isReady && !index.IsReady) Thread.Sleep(100);
        return index;
    }

    private InternalDiskDocumentIndex GetDiskDocumentIndex(string folder, string name)
    {
        return new InternalDiskDocumentIndex(folder, name, _morphology, _wordSelector, _localLogger);
    }
    
    /// <summary>
    /// Shared coordination flag: the load task, flush, Close and Drop write it; Save, Search,
    /// IsReady and SyncIndexLocal read it.
    /// </summary>
    public IndexState IndexState { get; private set; }
    
    /// <summary>
    /// Joins this index's load error with the messages of shards in state Error, one per line; the
    /// result is empty when there are none.
    /// </summary>
    public string ErrorMessage
    {
        get
        {
            StringBuilder builder = new StringBuilder();
            if (!string.IsNullOrEmpty(_errorMessage))
                builder.AppendLine(_errorMessage);

            foreach (var pair in _indexes)
            {
                if (pair.Value.IndexState == IndexState.Error)
                    builder.AppendLine(pair.Value.ErrorMessage);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Also starts the lazy load. The first call on an unloaded index sets LoadIndex, queues
    /// InitShard and returns false; later calls return false until InitShard reaches Ready. Close,
    /// Delete, StartDrop and Error return false without queuing.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (_isReady && IndexState == IndexState.Ready) return true;

            if (IndexState is IndexState.Close or IndexState.Delete or IndexState.StartDrop or IndexState.Error)
                return false;

            lock (_lockLoadFile)
            {
                // Both checks are repeated under the lock, because another caller may have
                // finished or failed the load meanwhile.
                if (_isReady && IndexState == IndexState.Ready) return true;
                if (IndexState is IndexState.Close or IndexState.Delete or IndexState.StartDrop or IndexState.Error)
                    return false;

                if (!_isReady)
                {
                    IndexState = IndexState.LoadIndex;
                    // Only one load task is queued at a time; after it ends, its finally block
                    // clears _initShard, and a failed load leaves Error, which the checks above
                    // turn into false.
                    if (_initShard == null)
                    {
                        var task = ShardIndexLoadQueue.Instance.Add(() =>
                        {
                            try
                            {
                                InitShard();
                            }
                            catch (Exception ex)
                            {
                                _localLogger?.Error(ex.Message, ex);
                                IndexState = IndexState.Error;
                            }
                            finally
                            {
                                _initShard = null;
                            }
                        });
                        _initShard = task;
                    }
                }

                return IndexState == IndexState.Ready;
            }
        }
    }

    /// <summary>
    /// A forced flush moves pending temp rows into the shards and drops their files before each
    /// shard is cleared.
    /// </summary>
    public void Clear()
    {
        SyncIndexLocal(true);
        foreach (var documentIndex in _indexes)
        {
            documentIndex.Value.Clear();
        }
    }

    /// <summary>
    /// Flushes only if the 1000-row threshold is passed. Remaining temp files are closed rather
    /// than dropped, the repeater is stopped, and the state becomes Close, so IsReady returns false
    /// without reloading.
    /// </summary>
    public void Close()
    {
        SyncIndexLocal();
        foreach (var documentIndex in _indexes)
        {
            documentIndex.Value.Close();
        }

        lock (_syncTemp)
        {
            foreach (var fileDataBai in _tempDocuments)
            {
                fileDataBai.Close(false);
            }
        }

        _tempDocuments?.Clear();
        _repeater?.Dispose();
        _repeater = null;
        _isReady = false;
        
        IndexState = IndexState.Close;
    }

    /// <summary>
    /// Waits about 4 s for the load when the index is not ready and the state is not Sync. Example:
    /// a first call on an unloaded index queues InitShard; if the load takes longer than one wait,
    /// the call throws with the current state.
    /// </summary>
    public void Save(List<IndexDocument> items)
    {
        while (!IsReady && IndexState != IndexState.Sync)
        {
            Thread.Sleep(4000);//wait init shard
            if (!IsReady) // state error
                throw new InvalidOperationException($"{_name} Index is not ready for save. State:{IndexState}");
        }

        while (IndexState == IndexState.ClearMemory)
        {
            _localLogger?.Info("Sync: " + _name);
            Thread.Sleep(100);//wait init flush
        }

        // Writes to the temp file first and then routes to the shards, so a row reaches a shard
        // only after its write-ahead copy has been written.
        lock (_lockIndex)
        {
            SaveTemp(items, null);
            SaveLocal(items, null);
        }
    }

    /// <summary>
    /// Each shard receives the full id array, since the target shard of an id is not computed here.
    /// </summary>
    public void Delete(IEnumerable<string> externalIds)
    {
        var set = externalIds as string[] ?? externalIds.ToArray();
        foreach (var documentIndex in _indexes)
        {
            documentIndex.Value.Delete(set);
        }
    }

    /// <summary>
    /// Disposes the shards and the repeater without flushing pending temp rows or changing the
    /// state.
    /// </summary>
    public void Dispose()
    {
        foreach (var documentIndex in _indexes)
        {
            documentIndex.Value.Dispose();
        }

        _repeater?.Dispose();
    }

    /// <summary>
    /// StartDrop is set first so IsReady returns false and no reload is queued while shards, temp
    /// files and both folders are removed.
    /// </summary>
    public void Drop()
    {
        IndexState = IndexState.StartDrop;
        foreach (var documentIndex in _indexes)
        {
            documentIndex.Value.Drop();
        }

        lock (_syncTemp)
        {
            foreach (var file in _tempDocuments)
            {
                file.Drop();
            }

            _tempDocuments.Clear();
            _lastTemp = null;
        }

        FileIoHelper.Delete(_folderNameTemp);
        FileIoHelper.Delete(_folderName);

        IndexState = IndexState.Delete;
    }

    /// <summary>
    /// Concatenates the matches from every shard.
    /// </summary>
    public List<string> Exists(IEnumerable<string> externalIds)
    {
        var list = new List<string>();
        var set = externalIds as string[] ?? externalIds.ToArray();
        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.Exists(set));
        }

        return list;
    }

    /// <summary>
    /// Copies every shard into another index in parallel. Each shard reads ids 0 through its
    /// Sequence, skips missing ids and saves in batches of 200. Example: Sequence 449 with no gaps
    /// gives two batches of 200 and a final call with 50.
    /// </summary>
    public void Export(IDocumentIndex documentIndex)
    {
        Parallel.ForEach(_indexes.Values, index =>
        {
            var seq = index.Sequence();
            List<IndexDocument> indexDocuments = new(200);
            for (long i = 0; i <= seq; i++)
            {
                var item = index.Get(i);
                if (item is not null)
                {
                    indexDocuments.Add(item);
                }
                if(indexDocuments.Count >= 200)
                {
                    documentIndex.Save(indexDocuments.ToArray());
                    indexDocuments.Clear();
                }
            }
            // The final save may receive an empty array when the row count is a multiple of 200.
            documentIndex.Save(indexDocuments.ToArray());
        });
    }
    
    /// <summary>
    /// Results from all shards are concatenated; equal terms from different shards are not merged.
    /// </summary>
    public List<Common.Entities.Terms.Term> FindTerms(string word)
    {
        var list = new List<Common.Entities.Terms.Term>();
        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.FindTerms(word));
        }

        return list;
    }

    public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
    {
        var list = new List<IndexDocument>();
        var set = externalIds as string[] ?? externalIds.ToArray();
        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.Get(set));
        }

        return list;
    }

    /// <summary>
    /// When two shards return the same id, the later shard's external id wins.
    /// </summary>
    public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
    {
        var dictionary = new Dictionary<long, string>();
        var array = ids as long[] ?? ids.ToArray();
        foreach (var documentIndex in _indexes.Values)
        foreach (var item in documentIndex.GetExternalIds(array))
            dictionary[item.Key] = item.Value;

        return dictionary;
    }

    /// <summary>
    /// Stops once at least top documents are gathered and trims the excess. Example: top 10, shards
    /// returning 7 and then 8 give 15, cut to 10.
    /// </summary>
    public IEnumerable<IndexDocument> Get(int top)
    {
        var list = new List<IndexDocument>();

        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.Get(top));
            if (list.Count >= top)
                break;
        }

        return list.Take(top);
    }

    public IEnumerable<IndexDocument> Get(List<long> ids)
    {
        var list = new List<IndexDocument>();
        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.Get(ids));
        }

        return list;
    }

    /// <summary>
    /// Targets only the shard named in the request and returns null for an unknown shard; the name
    /// is looked up as given, while TryGet stores upper-cased keys.
    /// </summary>
    public List<IndexDocument> Get(DocumentRequest request)
    {
        var shard = request.Shard;
        var data = GetIndex(shard);
        return data?.Get(request);
    }

    private InternalDiskDocumentIndex GetIndex(string shard)
    {
        InternalDiskDocumentIndex documentIndex = null;
        lock (_sync)
        {
            if (_indexes.ContainsKey(shard))
                documentIndex = _indexes[shard];
        }

        return documentIndex;
    }

    /// <summary>
    /// Sum of the per-shard counts.
    /// </summary>
    public long GetCount()
    {
        long total = 0;

        foreach (var documentIndex in _indexes)
        {
            total += documentIndex.Value.GetCount();
        }

        return total;
    }

    public List<long> GetExistsTermIds(List<long> termIds)
    {
        var list = new List<long>();
        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.GetExistsTermIds(termIds));
        }

        return list;
    }

    public long GetFreqOfTerms(List<long> termIds)
    {
        long total = 0;

        foreach (var documentIndex in _indexes)
        {
            total += documentIndex.Value.GetFreqOfTerms(termIds);
        }

        return total;
    }

    /// <summary>
    /// Adds up the per-shard IDF values for the term list.
    /// </summary>
    public double GetIdf(List<long> termIds)
    {
        double total = 0;

        foreach (var documentIndex in _indexes)
        {
            total += documentIndex.Value.GetIdf(termIds);
        }

        return total;
    }

    /// <summary>
    /// Sums each shard's value for a one-element term list.
    /// </summary>
    public double GetIdf(long termId)
    {
        double total = 0;

        foreach (var documentIndex in _indexes)
        {
            total += documentIndex.Value.GetIdf(new List<long>{termId});
        }

        return total;
    }

    /// <summary>
    /// Collects the documents from every shard and wraps them in a term document container.
    /// </summary>
    public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds)
    {
        var list = new List<IndexDocument>();
        var set = externalIds as string[] ?? externalIds.ToArray();
        foreach (var documentIndex in _indexes.Values)
        {
            list.AddRange(documentIndex.Get(set));
        }

        return new IndexTermDocumentContainer(list);
    }

    /// <summary>
    /// Returns the first match in the dictionary's enumeration order, or null when no shard knows
    /// the word.
    /// </summary>
    public Common.Entities.Terms.Term GetTerm(string word)
    {
        foreach (var documentIndex in _indexes)
        {
            var term = documentIndex.Value.GetTerm(word);
            if (term != null)
                return term;
        }

        return null;
    }

    /// <summary>
    /// Aggregates per-shard info: counts and sizes are summed, error texts appended, and any shard
    /// not in Ready makes IsReady false. Example: 16 shards with 15 Ready give ShardReady 15 and
    /// IsReady false.
    /// </summary>
    public IndexRepositoryInfo GetIndexInfo()
    {
        var total = new TermRepositoryInfo
        {
            IsReady = true
        };

        var index = new IndexRepositoryInfo
        {
            Name = _name,
            TermRepositoryInfo = total,
            IsReady = _isReady
        };

        foreach (var documentIndex in _indexes)
        {
            var temp = documentIndex.Value.GetIndexInfo();
            if (temp.TermRepositoryInfo is { } ti)
            {
                if (!temp.IsReady && total.IsReady)
                    total.IsReady = false;
                else
                    total.ShardReady++;
                
                total.ErrorMessage += ti.ErrorMessage;
                total.WildCardCount += ti.WildCardCount;
                total.TreeItemCount += ti.TreeItemCount;
                total.Count += ti.Count;
            }

            index.Total += temp.Total;
            index.LoadDocumentCount += temp.LoadDocumentCount;
            index.InMemoryTermCount += temp.InMemoryTermCount;
            // Overwritten on each pass, so it ends holding the state of the last shard enumerated.
            index.State = temp.State;
            if (temp.State == IndexState.Ready)
                index.ShardReady++;
            else
                index.IsReady = false;

            index.UniqueCount += temp.UniqueCount;
            index.TermCount += temp.TermCount;
            index.IndexSize += temp.IndexSize;
            if (!string.IsNullOrEmpty(temp.ErrorMessage))
                index.ErrorMessage += Environment.NewLine + temp.ErrorMessage;
        }

        return index;
    }

    public List<Common.Entities.Terms.Term> GetTerms(List<long> ids)
    {
        var list = new List<Common.Entities.Terms.Term>();
        foreach (var documentIndex in _indexes)
        {
            list.AddRange(documentIndex.Value.GetTerms(ids));
        }

        return list;
    }

    /// <summary>
    /// Passes the same term id list to every shard.
    /// </summary>
    public void LoadTerms(List<long> termIds)
    {
        foreach (var documentIndex in _indexes)
        {
            documentIndex.Value.LoadTerms(termIds);
        }
    }

    /// <summary>
    /// Reindexes shards one after another, polling every 200 ms until each is ready and in state
    /// Ready.
    /// </summary>
    public void Reindex()
    {
        foreach (var documentIndex in _indexes)
        {
            var localIndex = documentIndex.Value;
            while (!localIndex.IsReady || localIndex.IndexState != IndexState.Ready)
                Thread.Sleep(200);

            localIndex.Reindex();
        }
    }

    /// <summary>
    /// Same wait, lock and temp-then-shard order as the list overload.
    /// </summary>
    public void Save(IndexDocument[] items)
    {
        while (!IsReady && IndexState != IndexState.Sync)
        {
            Thread.Sleep(4000);//wait init shard
            if (!IsReady) // state error
                throw new InvalidOperationException($"{_name} Index is not ready for save. State:{IndexState}");
        }

        while (IndexState == IndexState.ClearMemory)
        {
            _localLogger?.Info("Sync: " + _name);
            Thread.Sleep(100);//wait init flush
        }

        lock (_lockIndex)
        {
            SaveTemp(null, items);
            SaveLocal(null, items);
        }
    }

    /// <summary>
    /// Routes documents to shards; only one input is used, with the array preferred. With one
    /// shard, everything goes to shard "0". Otherwise each external id is hashed with MD5 over its
    /// UTF-16 bytes, the hash is stored on the document, its shard key picks a batch, and all
    /// pending batches are then written in parallel.
    /// </summary>
    private void SaveLocal(List<IndexDocument> items, IndexDocument[] array)
    {
        if (_shardCount == 1)
        {
            // TryGet waits until shard "0" is ready before saving.
            var index = TryGet(_folderName, "0");

            if (array.FastAny())
            {
                index.Save(array!);
                return;
            }

            if (items.FastAny())
            {
                index.Save(items!);
                return;
            }
        }
        else
        {
            // A new MD5 instance per call, since one HashAlgorithm instance is not meant for
            // concurrent use by several threads.
            using var md5 = MD5.Create();
            if (array.FastAny())
            {
                for (var i = 0; i < array.Length; i++)
                {
                    var doc = array[i];
                    var dataBytes = Encoding.Unicode.GetBytes(doc._externalId);
                    var hash = md5.ComputeHash(dataBytes).ToStr();
                    doc.Hash = hash;
                    var shard = hash.GetShardIndex(1);
                    var group = GetGroup(shard);
                    group.Add(doc);
                }
            }
            else if (items.FastAny())
            {
                for (var i = 0; i < items!.Count; i++)
                {
                    var doc = items[i];
                    var dataBytes = Encoding.Unicode.GetBytes(doc._externalId);
                    var hash = md5.ComputeHash(dataBytes).ToStr();
                    doc.Hash = hash;
                    var shard = hash.GetShardIndex(1);
                    var group = GetGroup(shard);
                    group.Add(doc);
                }
            }
            else return;

            // Snapshot under _syncGroup; every group is visited, not only those touched here, so
            // documents pending from other calls can also be written by this one.
            KeyValuePair<string, ShardDocumentBatch>[] groups;
            lock (_syncGroup)
                groups = _groups.ToArray();

            Parallel.ForEach(groups, group =>
            {
                // TryGet creates the shard if needed and waits for it to be ready.
                var index = TryGet(_folderName, group.Key);
                var values = group.Value.Get();
                if (values?.Count > 0)
                    index.Save(values);
            });
        }
        
    }

    /// <summary>
    /// Gives the documents row ids and serialized rows, then appends them to the current temp file
    /// under _lockIndex; with both inputs empty, nothing is written.
    /// </summary>
    private void SaveTemp(List<IndexDocument> items, IndexDocument[] array)
    {
        if (items.FastAny())
        {
            FillData(items);
            lock (_lockIndex)
            {
                GetTempFileDataBaseIncremental()
                    .Write(items);
            }
        }
        else if (array.FastAny())
        {
            FillData(array);
            lock (_lockIndex)
            {
                GetTempFileDataBaseIncremental()
                    .Write(array);
            }
        }
    }

    /// <summary>
    /// Opens a new temp file with a GUID name when there is none or when the current MaxId exceeds
    /// 40000. Example: MaxId 40001 starts a new file, and the file just filled stays pending in
    /// _tempDocuments.
    /// </summary>
    private FileDataBaseIncremental GetTempFileDataBaseIncremental()
    {
        if (_lastTemp is null || _lastTemp.MaxId > _maxTempCount)
        {
            lock (_syncTemp)
            {
                if (_lastTemp is null || _lastTemp.MaxId > _maxTempCount)
                {
                    _lastTemp = new FileDataBaseIncremental(_folderNameTemp, Guid.NewGuid().ToString(), _localLogger);
                    _tempDocuments.Add(_lastTemp);
                }
            }

            // Resets the row counter to -1 so that later FillData calls start numbering again.
            _sequence.SetCount(-1);
        }

        return _lastTemp;
    }

    /// <summary>
    /// Documents without fields get no id and no row. Each other document gets an id from the
    /// shared sequence, and its serialized data becomes UTF-8 bytes and then Base64 with a trailing
    /// newline. The Base64 alphabet has no newline characters, so each row stays on one line.
    /// </summary>
    private void FillData(IEnumerable<IndexDocument> items)
    {
        var encoder = Encoding.UTF8;
        Parallel.ForEach(items, indexDocument =>
        {
            if (!indexDocument._fields.FastAny())
                return;

            indexDocument._id = _sequence.Increment();

            var documentData = new IndexDocumentData(indexDocument);
            var serialized = documentData.Serialize();
            var base64Line = Convert.ToBase64String(encoder.GetBytes(serialized)) + Environment.NewLine;

            indexDocument.FileRow = new FileRow
            {
                id = indexDocument._id,
                bytes = Encoding.UTF8.GetBytes(base64Line)
            };
        });
    }

    /// <summary>
    /// Queues this thread's batch, then waits in 100 ms steps until at least 5 batches are queued,
    /// six waits have passed (about 600 ms), or another thread has drained the queue. It then
    /// merges the dequeued batches by shard key and writes them under _saveSync.
    /// </summary>
    private void FastSave(IndexDocument[] items)
    {
        _concurrentQueue.Enqueue(new ThreadShardInfo { Documents = items, ThreadId = Thread.CurrentThread.ManagedThreadId });
        var dictionary = new Dictionary<string, List<IndexDocument>>();
        var treadIds = new List<int>();
        var loop = 0;
        while (_concurrentQueue.IsEmpty == false)
        {
            if (_concurrentQueue.Count >= 5)
                break;

            if (loop > 5) break;

            Thread.Sleep(100); //add date, but not save from other date
            loop++;
        }

        var count = _concurrentQueue.Count;
        while (_concurrentQueue.IsEmpty == false)
        {
            if (_concurrentQueue.TryDequeue(out var groups))
            {
                treadIds.Add(groups.ThreadId);
                // Documents from different threads with the same shard key are merged into one
                // list, so each shard gets one save call.
                foreach (var documentsByShard in groups.Documents.GroupBy(x => x.GetShardIndex(1)))
                {
                    List<IndexDocument> list;
                    if (dictionary.ContainsKey(documentsByShard.Key) == false)
                    {
                        list = new List<IndexDocument>(documentsByShard);
                        dictionary.Add(documentsByShard.Key, list);
                    }
                    else
                    {
                        list = dictionary[documentsByShard.Key];

                        list.AddRange(documentsByShard);
                    }
                }
            }
        }

        
        lock (_saveSync)
        {
            if (dictionary.FastAny())
            {
                try
                {
                    Parallel.ForEach(dictionary, group =>
                    {
                        TryGet(_folderName, group.Key).Save(group.Value.ToArray());
                    });
                }
                catch (Exception ex)
                {
                    lock (_lockTreadExSync)
                    {
                        foreach (var i in treadIds)
                        {
                            _threads[i] = ex;
                        }
                    }
                }
            }
        }

        CheckThreadExceptions();
    }

    /// <summary>
    /// Rethrows and removes the exception stored for the current thread, so it is raised only once.
    /// </summary>
    private void CheckThreadExceptions()
    {
        if (_threads.ContainsKey(Thread.CurrentThread.ManagedThreadId))
            lock (_lockTreadExSync)
            {
                if (_threads.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    var ex = _threads[Thread.CurrentThread.ManagedThreadId];
                    _threads.Remove(Thread.CurrentThread.ManagedThreadId);
                    throw ex;
                }
            }
    }

    /// <summary>
    /// Reports the temp-row counter used by FillData, not a sum over the shards.
    /// </summary>
    public long Sequence()
    {
        return _sequence.Count;
    }

    /// <summary>
    /// Returns the constant -1.
    /// </summary>
    public long SizeOf()
    {
        return -1;
    }

    /// <summary>
    /// Waits while a flush is running and returns an empty, not-ready result if the index is not
    /// ready, which may also start the load. Otherwise it queries at most two shards at a time and
    /// tags each TopFieldDocs with its shard key.
    /// </summary>
    public TopFieldDocsShard Search(SearchQueryRequest request)
    {
        TopFieldDocsShard result = new();
        result.ShardResult = new List<TopFieldDocs>();

        while (IndexState == IndexState.Sync)
        {
            Thread.Sleep(100);
        }
        
        if (!IsReady)
            return result;

        result.IsReady = true;

        object sync = new();
        long total =0;

        Parallel.ForEach(_indexes, new ParallelOptions{MaxDegreeOfParallelism=2}, (item) =>
        {
            try
            {
                var cloneReq = request.Clone();
                // Each shard gets its own clone with Size cleared, so shards return all their hits
                // instead of a per-shard cut.
                cloneReq.Size = null;
                _localLogger?.Debug("Search start:" + item.Key);
                var ss = item.Value.Search(cloneReq);
                
                int inTotal = 0;
                foreach(var topFieldDoc in ss.ShardResult)
                {
                    topFieldDoc.Shard = item.Key;
                    inTotal += topFieldDoc.TotalHits;
                }

                _localLogger?.Info($"Search end:{item.Key};totalHits {inTotal}");

                // Results from parallel shard searches are merged under a local lock, because
                // List<T> is not safe for concurrent AddRange.
                lock (sync)
                {
                    result.ShardResult.AddRange(ss.ShardResult);
                    total += inTotal;
                    
                }
            }
            catch (Exception ex)
            {
                _localLogger?.Error("Error:" + item.Key, ex);
                // Rethrown after logging; Parallel.ForEach then reports it wrapped in an
                // AggregateException.
                throw;
            }
        });
                
        return result;
    }

    /// <summary>
    /// Forces a flush of all pending temp rows whatever their count, but only while the state is
    /// Ready.
    /// </summary>
    public void Flush()
    {
        SyncIndexLocal(true);
    }
}
