/*
 * Provides a disk-backed document index that pairs an in-memory index for fresh writes with file
 * databases for short document rows, per-term postings and deleted ids. Saves take ids from the
 * sequence and go into the memory index and a pending list. SyncIndex drains that list in batches:
 * it extracts terms, writes the short rows and term postings, then clears the memory index.
 * Loading is lazy: reading IsReady runs InitIndex, then Load, then LoadIndexMetaInfo, which reads
 * headers through a shared load queue and moves IndexState up to ReadyForWrite. Reads merge
 * memory-index hits with short documents pulled from disk into an expiring cache, and Export and
 * Import move everything through one sectioned stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Exceptions;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Queues;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes
{
    /// <summary>
    /// Whether writes, reads and syncs may run is decided by comparing IndexState values, so the
    /// relative order of the enum members is part of the logic here.
    /// </summary>
    internal sealed class InternalDiskDocumentIndex : DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable
    {
        /// <summary>
        /// Root folder, joined with the index name when the name is not empty. Every file database
        /// and Meta.info live under it.
        /// </summary>
        private readonly string _folderName;
        private readonly string _name;
        private readonly ILocalLogger _localLogger;
        /// <summary>
        /// Path of Meta.info, a text file holding only the sequence count. SaveIndexInfo writes it
        /// and LoadIndexMetaInfo reads it back.
        /// </summary>
        private readonly string _fileNameInfo;
        /// <summary>
        /// Set to true only at the end of a successful Load and reset by Close.
        /// </summary>
        private bool _isReady;

        /// <summary>
        /// Source of ids for new documents. LoadIndexMetaInfo and Import move it forward with
        /// SetCount so new ids continue after existing ones.
        /// </summary>
        private readonly Sequence _sequence = new(-1);
        /// <summary>
        /// Mirrors the number of entries in the document cache, except after Import, which sets it
        /// to the highest imported id.
        /// </summary>
        private long _count;

        /// <summary>
        /// Serializes short-store writes in SaveLocal against Close.
        /// </summary>
        private readonly object _lockFile = new();

        private readonly object _lockLoadFile = new();

        /// <summary>
        /// _lockDict guards the _documents cache. _lockIndex guards _newDocuments and the swap of
        /// that list during sync.
        /// </summary>
        private readonly object _lockDict = new();
        private readonly object _lockIndex = new();

        /// <summary>
        /// Cache of short documents read from disk, keyed by internal id. Each entry carries an
        /// expiration date and is pruned in SyncIndex once expired.
        /// </summary>
        private Dictionary<long, CacheContainer<IndexDocument>> _documents = new();

        /// <summary>
        /// Documents saved since the last sync. They also sit in the memory index until SyncIndex
        /// clears it and writes them to disk.
        /// </summary>
        private List<IndexDocument> _newDocuments = new();
        /// <summary>
        /// Token handed to the file term repository and to queued load tasks. Drop cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();
        private readonly object _lockFileRepository = new object();
        private readonly object _syncReadyTask = new();

        private static string _termIndexingLockKey = "Indexed";

        internal string Name => _name;

        /// <summary>
        /// Assigned only in LoadIndexMetaInfo, so it is null until the index has loaded. Delete
        /// checks for that case.
        /// </summary>
        private IDocumentIndex _memoryDocumentIndex;
        private readonly IFileDataBaseV2 _fileDataBaseShort;
        private readonly IFileDataBaseV4 _fileDataBaseTerms;
        private readonly FileDataBaseDeleted _fileDataBaseDeleted;
        /// <summary>
        /// True when the constructor had to create the folder. LoadIndexMetaInfo then skips reading
        /// headers from disk.
        /// </summary>
        private bool _isNewIndex;

        /// <summary>
        /// True only when this instance created its own FileTermRepository. Close disposes and
        /// forgets the repository only in that case.
        /// </summary>
        private bool _useLocalTermRepository;

        /// <summary>
        /// Creates a FileTermRepository in the index folder on first use, with a double-checked
        /// lock so only one is built. An injected repository that is not ready gets TryLoad on
        /// every access until it reports ready.
        /// </summary>
        public override ITermRepository TermRepository
        {
            get
            {
                if (_termRepository == null)
                {
                    lock (_lockFileRepository)
                    {
                        _termRepository ??= new FileTermRepository(_folderName, _localLogger, _cancellationTokenSource.Token);
                        _useLocalTermRepository = true;
                    }
                }
                else if (!_termRepository.IsReady())
                {
                    _termRepository.TryLoad(_cancellationTokenSource.Token);
                }
                return _termRepository;
            }
        }

        #region [.ctor.]

        /// <summary>
        /// Convenience constructor that fills in IndexWordSelector and no term repository, then
        /// chains to the full constructor.
        /// </summary>
        [SuppressMessage("Usage", "CA2214:Do not call overridable methods in constructors")]
        public InternalDiskDocumentIndex(string folderName, string name) : this(folderName, name, new IndexWordSelector())
        {
        }

        [SuppressMessage("Usage", "CA2214:Do not call overridable methods in constructors")]
        public InternalDiskDocumentIndex(string folderName, string name, IWordSelector wordSelector) : this(folderName, name, new DefaultMorphology(wordSelector), null, wordSelector)
        {
        }

        [SuppressMessage("Usage", "CA2214:Do not call overridable methods in constructors")]
        public InternalDiskDocumentIndex(string folderName, string name, IMorphology morphology) : this(folderName, name, morphology, null, new IndexWordSelector())
        {
        }

        [SuppressMessage("Usage", "CA2214:Do not call overridable methods in constructors")]
        // ReSharper disable once MemberCanBePrivate.Global
        public InternalDiskDocumentIndex(string folderName, string name, IMorphology morphology, IWordSelector wordSelector, ILocalLogger localLogger = null) : this(folderName, name, morphology, null, wordSelector, localLogger)
        {
        }

        /// <summary>
        /// Passing a null termRepository makes the TermRepository getter build a file-based one in
        /// this folder on first access. Only the lightweight stores and containers are created
        /// here; nothing is read from disk until loading.
        /// </summary>
        public InternalDiskDocumentIndex(string folderName, string name, IMorphology morphology, ITermRepository termRepository, IWordSelector wordSelector, ILocalLogger localLogger = null) : base(termRepository, morphology, wordSelector)
        {
            _folderName = folderName;
            if (!string.IsNullOrEmpty(name))
            {
                _folderName = Path.Combine(_folderName, name);
            }
            _name = name;
            _localLogger = localLogger;
            // A freshly created folder marks the index as new, so loading will not try to read
            // headers that cannot exist yet.
            if (!Directory.Exists(_folderName))
            {
                Directory.CreateDirectory(_folderName);
                _isNewIndex = true;
            }
            _indexSearcher = new IndexSearcher(this, Morphology, localLogger);
            _fileNameInfo = Path.Combine(_folderName, "Meta.info");
            _documentExternalIds = new DiskDocumentExternalIdsRepository(_folderName);
            // Starts with capacity 100. LoadIndexMetaInfo replaces it with one sized from the term
            // count for an existing index.
            _indexContainer = new IndexTermDocumentContainer(100);
            _fileDataBaseShort = new FileDataBaseIncremental(_folderName, "ShortDocuments", localLogger);
            _fileDataBaseDeleted = new FileDataBaseDeleted(_folderName, "Deleted", localLogger);
            _fileDataBaseTerms = new FileDb4IncrementalBytes(_folderName, "Terms", localLogger);
        }

        #endregion [.ctor.]

        /// <summary>
        /// Past Close, the answer combines _isReady with the term repository's state. Otherwise the
        /// first reader triggers a synchronous load, so the call can block for the whole load and
        /// can rethrow a load failure.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (IndexState > IndexState.Close)
                {
                    return _isReady && TermRepository.IsReady();
                }

                if (!IsLoadStartOrReady)
                {
                    // The lock keeps two concurrent readers from both starting a load. InitIndex
                    // and Load recheck the state inside.
                    lock (_syncReadyTask)
                    {
                        if (_isNewIndex)
                        {
                            InitIndex();
                        }
                        else
                        {
                            InitIndex();
                        }
                    }
                }
                if (_isReady)
                {
                    return TermRepository.IsReady();
                }
                return _isReady;
            }
        }

        /// <summary>
        /// Reading TermRepository.IsReady forces the repository to be created or loaded before Load
        /// needs it. Any exception switches the state to Error, stores the full text in
        /// ErrorMessage and is rethrown.
        /// </summary>
        private void InitIndex()
        {
            if (!IsLoadStartOrReady)
            {
                try
                {
                    TermRepository.IsReady();
                    Load();
                }
                catch (Exception ex)
                {
                    IndexState = IndexState.Error;
                    ErrorMessage = ex.ToString();
                    throw;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the state equals the requested one and either 999 or more documents
        /// are pending or force is set. For example, 500 pending without force returns at once, so
        /// cache pruning is skipped too.
        /// </summary>
        internal void SyncIndex(IndexState state = IndexState.Ready, bool force = false)
        {
            if (IndexState != state || (_newDocuments.Count < 999 && !force))
            {
                return;
            }

            List<IndexDocument> indexDocuments = null;
            lock (_lockIndex)
            {
                // The pending list is copied and emptied under _lockIndex. A list over 10000
                // entries is replaced by a new one of capacity 1000 rather than cleared, so its
                // large backing array is released.
                if (IndexState == state && _newDocuments.FastAny())
                {
                    indexDocuments = _newDocuments.ToList();
                    if (_newDocuments.Count > 10000)
                    {
                        _newDocuments = new List<IndexDocument>(1000);
                    }
                    else
                    {
                        _newDocuments.Clear();
                    }

                    try
                    {
                        // ClearMemory makes CheckIndex callers wait. The memory index is emptied
                        // before the disk write, and Sync marks the write itself.
                        IndexState = IndexState.ClearMemory;
                        _memoryDocumentIndex.Clear();
                        IndexState = IndexState.Sync;
                        SaveLocal(indexDocuments);
                    }
                    catch (Exception exception)
                    {
                        _localLogger?.Error(exception.Message, exception);
                        if (IndexState == IndexState.Sync)
                        {
                            _memoryDocumentIndex.Save(indexDocuments);
                        }
                        _newDocuments.InsertRange(0, indexDocuments);
                        indexDocuments = null;
                    }
                    finally
                    {
                        // The state returns to Ready whether the write succeeded or not.
                        IndexState = IndexState.Ready;
                    }
                }
            }

            lock (_lockDict)
            {
                // Iterates a snapshot so entries can be removed from the cache while looping.
                var documents = _documents.ToList();

                var dateLimit = DateTime.UtcNow;
                foreach (var item in documents)
                {
                    if (dateLimit > item.Value.ExpirationDate)
                    {
                        _documents.Remove(item.Key);
                    }
                }
            }

            // Only a batch that reached the short store gets its term postings and external ids
            // registered, after which the external-id map is persisted.
            if (indexDocuments.FastAny())
            {
                AddToIndex(indexDocuments);
                _documentExternalIds.Save();
                IndexState = IndexState.Ready;
            }
        }

        /// <summary>
        /// When not ready, returns an empty result with IsReady false. Otherwise the disk search
        /// comes from the base class and the memory index is searched with a cloned request. Memory
        /// shards are labelled "Memory" and appended only if at least one found documents.
        /// </summary>
        public override TopFieldDocsShard Search(SearchQueryRequest request)
        {
            TopFieldDocsShard result = new() { ShardResult = new List<TopFieldDocs>(), IsReady = false };
            if(IsReady)
            {
                result.IsReady = true;
                var searchResult = base.Search(request);

                result.ShardResult.AddRange(searchResult.ShardResult);

                request = request.Clone();

                searchResult = _memoryDocumentIndex.Search(request);
                searchResult.ShardResult.ForEach(x=>x.Shard = "Memory");

                if (searchResult.ShardResult.Any(x => x.FoundDocs.Count > 0))
                {
                    result.ShardResult.AddRange(searchResult.ShardResult);
                }
            }
            return result;
        }

        #region [.Save.]

        /// <summary>
        /// CheckIndex may block or throw first. Every item gets a fresh id from the sequence,
        /// overwriting any id it carried, then goes to the memory index and the pending list. More
        /// than 20000 pending documents triggers a sync on the caller's thread.
        /// </summary>
        public void Save(IndexDocument[] items)
        {
            CheckIndex();
            if (items.FastAny())
            {
                for (int i = 0, len = items.Length; i < len; i++)
                {
                    items[i]._id = _sequence.Increment();
                }
            }
            _memoryDocumentIndex.Save(items);
            lock (_lockIndex)
            {
                _newDocuments.AddRange(items);
            }
            if (_newDocuments.Count > 20000)
            {
                SyncIndex(IndexState.Ready);
            }
        }

        public void Save(List<IndexDocument> items)
        {
            SaveToMemoryAndIndexing(items);
        }

        /// <summary>
        /// Import passes increment false so documents keep the ids stored in the exported data. An
        /// empty or null list does nothing beyond CheckIndex.
        /// </summary>
        private void SaveToMemoryAndIndexing(List<IndexDocument> items, bool increment = true)
        {
            CheckIndex();
            if (items.FastAny())
            {
                if (increment)
                {
                    for (int i = 0, len = items.Count; i < len; i++)
                    {
                        items[i]._id = _sequence.Increment();
                    }
                }
                _memoryDocumentIndex.Save(items);
                lock (_lockIndex)
                {
                    _newDocuments.AddRange(items);
                }
                if (_newDocuments.Count > 20000)
                {
                    SyncIndex(IndexState.Ready);
                }
            }
        }

        /// <summary>
        /// In Sync state it returns at once, so the write lands in the freshly emptied pending
        /// list. While memory is being cleared it polls every 300 ms. If the index is still not
        /// writable it waits 4 seconds once, then throws InvalidOperationException naming the
        /// state.
        /// </summary>
        private void CheckIndex()
        {
            if (IndexState == IndexState.Sync)
            {
                _localLogger?.Info("index is sync: " + _name);
                return;
            }

            while (IndexState == IndexState.ClearMemory)
            {
                _localLogger?.Info("Wait while index is sync: " + _name);
                Thread.Sleep(300);
            }
            // Reading IsReady here can itself start loading an index that has not loaded yet.
            if (IndexState < IndexState.ReadyForWrite || !IsReady)
            {
                Thread.Sleep(4000);
                if (IndexState < IndexState.ReadyForWrite || !TermRepository.IsReady())
                {
                    throw new InvalidOperationException($"{_name} Index is not ready for save. State:{State()}");
                }
            }
        }

        #endregion [.Save.]

        #region [.Delete.]

        /// <summary>
        /// Matches external ids against both the memory index and disk, marks the found documents
        /// Deleted and evicts them from the cache. Their internal ids go to the deleted store so
        /// GetShort skips them later, and finally they are removed from the memory index.
        /// </summary>
        public void Delete(IEnumerable<string> externalIds)
        {
            var array = externalIds as string[] ?? externalIds.ToArray();
            var docs = new List<IndexDocument>(array.Length);
            if (_memoryDocumentIndex != null)
            {
                docs.AddRange(_memoryDocumentIndex.Get(array));
                docs.AddRange(Get(array));
            }

            lock (_lockDict)
            {
                foreach (var doc in docs)
                {
                    doc._documentType = DocumentType.Deleted;
                    if (_documents.ContainsKey(doc.Id))
                    {
                        _documents.Remove(doc.Id);
                    }
                }
            }
            List<long> deleted = docs.Select(x => x.Id).ToList();
            _fileDataBaseDeleted.Write(deleted);

            _memoryDocumentIndex?.Delete(array);
        }

        /// <summary>
        /// Marks StartDrop and cancels the token, which stops queued load tasks. It then closes the
        /// index and deletes the whole folder under _lockIndex before setting the Delete state.
        /// </summary>
        public void Drop()
        {
            IndexState = IndexState.StartDrop;
         
            _cancellationTokenSource.Cancel();
            Close(true);
            lock (_lockIndex)
            {
                FileIoHelper.Delete(_folderName);
                IndexState = IndexState.Delete;
            }
        }

        #endregion [.Delete.]

        #region [.Close.]

        public void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Skipped while rows are being read from disk or when the index never became ready. Under
        /// _lockFile it force-syncs pending documents unless dropping, empties the caches, closes
        /// the three file stores and drops readiness.
        /// </summary>
        public void Close(bool wait, bool isDrop = false)
        {
            if (IndexState == IndexState.ReadRowsDisk || !_isReady)
            {
                return;
            }

            lock (_lockFile)
            {
                if (!isDrop)
                {
                    this.SyncIndex(IndexState.Ready, true);
                }
                Clear();
                _fileDataBaseShort.Close(isDrop);
                _fileDataBaseTerms.Close(isDrop);
                _fileDataBaseDeleted.Close();
                _isReady = false;
                IndexState = IndexState.Close;
                _indexContainer.Close();
                _documentExternalIds.Clear();
                // A repository passed in from outside is left open. Only a locally created one is
                // cleared, disposed and set to null so the getter can rebuild it.
                if (_useLocalTermRepository && _termRepository != null)
                {
                    _termRepository.Clear();
                    _termRepository.Dispose();
                    _termRepository = null;
                }
            }
        }

        #endregion [.Close.]

        /// <summary>
        /// Rebuilds the term store only while the index is Ready and loaded, otherwise it does
        /// nothing.
        /// </summary>
        public void Reindex()
        {
            if (IndexState == IndexState.Ready && _isReady)
            {
                _fileDataBaseTerms.Reindex();
            }
        }

        /// <summary>
        /// Pages through the short-store headers 200 at a time. Each page's callback maps the rows,
        /// saves them into the target (whose Save assigns its own ids) and fetches the next page,
        /// so the loop advances only from inside the callback. Pending documents not yet synced are
        /// saved last.
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            var skip = 0;
            const int take = 200;
            var rows = _fileDataBaseShort.Values.Skip(skip).Take(take).ToList();
            while (rows.FastAny())
            {
                _fileDataBaseShort.Read(rows, list =>
                    {
                        var documents = MapShort(list);
                        documentIndex.Save(documents.ToArray());
                        skip += take;
                        rows = _fileDataBaseShort.Values.Skip(skip).Take(take).ToList();
                    });
            }
            lock (_lockIndex)
            {
                if (_newDocuments.FastAny())
                {
                    documentIndex.Save(_newDocuments.ToArray());
                }
            }
        }

        #region [.info.]

        /// <summary>
        /// Term and size figures are reported as 0 unless the state is exactly Ready. The remaining
        /// fields are always filled.
        /// </summary>
        public IndexRepositoryInfo GetIndexInfo()
        {
            var ready = IndexState == IndexState.Ready;
            return new IndexRepositoryInfo()
            {
                Name = _name,
                InMemoryTermCount = ready ? _indexContainer.InMemoryTermCount : 0,
                TermCount = ready ? _fileDataBaseTerms.Count : 0,
                IndexSize = ready ? _indexContainer.Count : 0,
                LoadDocumentCount = GetCount(),
                UniqueCount = _documentExternalIds.Count,
                Total = Sequence(),
                IsReady = _isReady,
                State = IndexState,
                TermRepositoryInfo = _termRepository?.GetInfo(),
                ErrorMessage = ErrorMessage
            };
        }

        #endregion [.info.]

        /// <summary>
        /// Order matters here: TermIndex fills each document's FileRow, which the short-store write
        /// uses. The term repository and the sequence count are persisted first. An empty first
        /// argument falls through to the optional array.
        /// </summary>
        private void SaveLocal(List<IndexDocument> indexDocuments, IndexDocument[] array = null)
        {
            int len;
            if (indexDocuments.FastAny())
            {
                len = indexDocuments.Count;
                TermIndex(indexDocuments, len);
                TermRepository.Save();
                SaveIndexInfo();
                using (TimingLog timingLog = new(_localLogger, $"Write {_name}:{indexDocuments.Count}"))
                {
                    if (indexDocuments.Count > 0)
                        lock (_lockFile)
                        {
                            _fileDataBaseShort.Write(indexDocuments);
                        }
                }
                return;
            }

            if (array.FastAny())
            {
                len = array.Length;
                TermIndex(array, len);
                TermRepository.Save();
                SaveIndexInfo();
                using (TimingLog timingLog = new(_localLogger, $"Write:{indexDocuments.Count}"))
                {
                    if (indexDocuments.Count > 0)
                    {
                        lock (_lockFile)
                        {
                            _fileDataBaseShort.Write(array);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs in parallel per document. Fields with no terms get them from GetTerms, then the
        /// short serialized form is stored as UTF-8 bytes in a FileRow keyed by the document id.
        /// Documents without fields get no FileRow.
        /// </summary>
        private void TermIndex(IEnumerable<IndexDocument> indexDocuments, int len)
        {
            var encoding = Encoding.UTF8;
            using (new TimingLog(_localLogger, $"{_termIndexingLockKey} {_name}:{len}"))
            {
                Parallel.ForEach(indexDocuments, doc =>
                {
                    if (!doc._fields.FastAny())
                    {
                        return;
                    }

                    foreach (IndexField field in doc._fields)
                    {
                        if (!field._terms.FastAny())
                        {
                            field._terms = GetTerms(field);
                        }
                    }
                    var serializeShort = doc.SerializeShortBytes();
                    doc.FileRow = new FileRow { id = doc.Id, bytes = encoding.GetBytes(serializeShort) };
                });
            }
        }

        private void SaveIndexInfo()
        {
            File.WriteAllText(_fileNameInfo, _sequence.Count.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Requests ids 0 to top-1; for example top 3 gives 0, 1 and 2. Ids that are deleted or
        /// absent from the short store are simply missing from the result.
        /// </summary>
        public IEnumerable<IndexDocument> Get(int top)
        {
            var arrIds = new long[top];
            for (int i = 0; i < top; i++)
            {
                arrIds[i] = i;
            }
            return Get(new DocumentRequest { ArrayIds = arrIds });
        }

        /// <summary>
        /// IsShort true keeps GetShort from rebuilding field values out of the term repository.
        /// </summary>
        public override IEnumerable<IndexDocument> Get(List<long> ids)
        {
            return Get(new DocumentRequest { Ids = ids, IsShort = true });
        }

        /// <summary>
        /// Uses double-checked locking on IsLoadStartOrReady. StartMapFromDisk is set before
        /// metadata loading so other callers see the load as started. If LoadIndexMetaInfo ends in
        /// Error, the method returns without marking the index ready.
        /// </summary>
        private void Load()
        {
            if (_isReady)
            {
                return;
            }

            if (IsLoadStartOrReady)
            {
                return;
            }

            lock (_lockLoadFile)
            {
                if (IsLoadStartOrReady)
                {
                    return;
                }

                IndexState = IndexState.StartMapFromDisk;
                using (new TimingLog(_localLogger, _name ?? ""))
                {
                    LoadIndexMetaInfo();
                    _localLogger?.Info($"End {_name};Size:{_sequence.Count}");
                }
            }
            if (IndexState == IndexState.Error)
            {
                return;
            }
            IndexState = IndexState.MapFromDisk;

            IndexState = IndexState.Ready;
            _isReady = true;
            _isNewIndex = false;
        }

        /// <summary>
        /// True once loading has begun, because every state from StartMapFromDisk upward counts as
        /// started or loaded.
        /// </summary>
        private bool IsLoadStartOrReady => _isReady || IndexState >= IndexState.StartMapFromDisk;

        /// <summary>
        /// Decodes rows in parallel, so the output order does not follow the input. Rows with null
        /// bytes are dropped, and a document without an id takes the row id. A row that fails to
        /// decode is logged and replaced by an empty placeholder carrying the row id.
        /// </summary>
        private List<IndexDocument> MapShort(List<FileRow> list)
        {
            var temp = new List<IndexDocument>(list.Count);
            Parallel.ForEach(list, row =>
            {
                byte[] bytes;
                try
                {
                    bytes = row.bytes;
                    if (bytes == null)
                    {
                        return;
                    }

                    var document = Encoding.UTF8.GetString(bytes).MapFromShort();
                    // Shifting right by 20 gives whole megabytes, so 6,291,456 bytes yields 6,
                    // which is above 5 and logged.
                    var indexDocumentSize = row.bytes.Length >> 20;
                    if (indexDocumentSize > 5)
                    {
                        _localLogger?.Warn(
                            $"To large document index:{_name};OwnerId:{document["OwnerId"]},Size:{indexDocumentSize} MB;Id:{document.ExternalId};");
                    }

                    if (document._id == 0)
                    {
                        document._id = row.id;
                    }

                    lock (temp)
                    {
                        temp.Add(document);
                    }
                }
                catch (Exception e)
                {
                    Log($"Cannot load short row:{row.id}, {_name}", e);
                    lock (temp)
                    {
                        temp.Add(new IndexDocument(string.Empty,row.id));
                    }
                }
            });

            return temp;
        }

        /// <summary>
        /// maxId comes from Meta.info and stays 0 if the file is missing or unparseable. For an
        /// existing index, four header loads are queued on the shared load queue: term headers,
        /// external-id count, short-row headers and deleted ids.
        /// </summary>
        private void LoadIndexMetaInfo()
        {
            var maxId = 0L;
            if (File.Exists(_fileNameInfo))
            {
                long.TryParse(File.ReadAllText(_fileNameInfo, Encoding.UTF8), out maxId);
            }

            if (IndexState >= IndexState.LoadIndex)
            {
                return;
            }

            IndexState = IndexState.LoadIndex;
            // The memory index shares this index's term repository, morphology and word selector,
            // so both produce the same term ids.
            _memoryDocumentIndex = new InternalMemoryDocumentIndex(TermRepository, Morphology, WordSelector);
            Task[] actions = null;

            if (!_isNewIndex)
            {
                var task = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "Load term index " + _name))
                    {
                        // Term headers are loaded with room for maxId plus 10000 entries, and the
                        // term container is rebuilt with capacity for the loaded term count plus
                        // 100.
                        _fileDataBaseTerms.LoadHeaders((int)maxId + 10000);
                        _indexContainer = new IndexTermDocumentContainer((int)_fileDataBaseTerms.Count + 100);
                    }
                }, _cancellationTokenSource.Token);
                var task3 = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "End read externalId:" + _name))
                    {
                        _indexContainer.Set(_documentExternalIds.Count);
                    }
                }, _cancellationTokenSource.Token);

                var task2 = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "End read headers of short documents:" + _name))
                    {
                        _fileDataBaseShort.ReadHeaders((int)maxId);
                    }
                }, _cancellationTokenSource.Token);
                var task4 = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "End read deleted documents:" + _name))
                    {
                        _fileDataBaseDeleted.LoadHeaders(300);
                    }
                }, _cancellationTokenSource.Token);

                actions = new[] { task2, task3, task, task4 };
            }

            if (actions != null)
            {
                // Blocks until every queued header load has finished.
                Task.WaitAll(actions);
            }
            
            // The sequence takes the larger of the stored count and the short store's highest id,
            // then is written back. For example, Meta.info 500 and store max 620 give 620.
            if (maxId < _fileDataBaseShort.MaxId)
            {
                maxId = _fileDataBaseShort.MaxId;
            }

            _sequence.SetCount(maxId);
            SaveIndexInfo();

            List<IndexDocument> docs = new List<IndexDocument>();
            using (new TimingLog(_localLogger, "Load from temp index " + _name))
            {
                // Polls every 100 ms with no timeout until the term repository is ready.
                while (!TermRepository.IsReady())
                {
                    Thread.Sleep(100);
                }

                if (docs.FastAny())
                {
                    var data = docs.Max(x => x.Id);
                    if (data > maxId)
                    {
                        maxId = data;
                    }
                    SaveLocal(docs);
                }
            }

            // Faulted load tasks are logged, appended to ErrorMessage and switch the state to
            // Error. The method then returns before ReadyForWrite, so Load does not mark the index
            // ready.
            bool isError = false;
            if (actions != null)
            {
                foreach (Task actionTask in actions)
                {
                    if (actionTask.IsFaulted)
                    {
                        _localLogger?.Error($"{actionTask.Exception}");
                        IndexState = IndexState.Error;
                        ErrorMessage += actionTask.Exception + Environment.NewLine;
                        isError = true;
                        actionTask.Dispose();
                    }
                }
            }

            if (isError)
            {
                return;
            }

            // A new cache with capacity 2000 replaces the old one. The state then steps through
            // ReadRowsDisk and Reindex to ReadyForWrite.
            _documents = new Dictionary<long, CacheContainer<IndexDocument>>(2000);
            IndexState = IndexState.ReadRowsDisk;

            IndexState = IndexState.Reindex;
            _isNewIndex = false;

            IndexState = IndexState.ReadyForWrite;
        }

        [SuppressMessage("Style", "IDE0063:Use simple 'using' statement")]
        private List<FileRowPositionInfo> LoadFromDiskNotIndexedFileRowInfos()
        {
            int capacity = 2000;
            var result = new List<FileRowPositionInfo>(capacity);
            object lockResult = new object();
            Parallel.ForEach(_fileDataBaseShort, row =>
            {
                try
                {
                    if (row == null)
                    {
                        return;
                    }
                    long id = row.id;
                    if (!_documentExternalIds.ContainsId(id))
                    {
                        lock (lockResult)
                        {
                            result.Add(row);
                        }
                    }

                    // The count is read without the lock and rechecked inside it, so only one
                    // thread takes a full batch while the others see temp as null.
                    if (result.Count > capacity - 1)
                    {
                        List<FileRowPositionInfo> temp = null;
                        lock (lockResult)
                        {
                            if (result.Count > capacity - 1)
                            {
                                temp = result.ToList();
                                result.Clear();
                            }
                        }
                        if (temp.FastAny())
                        {
                            LoadShortDocuments(temp, true, false);
                            this.SyncIndex();
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            });
            if (result.FastAny())
            {
                LoadShortDocuments(result, true, false);
                this.SyncIndex();
                _documentExternalIds.Save();
            }

            return result;
        }

        private void Log(string info, Exception ex)
        {
            _localLogger?.Error($"{info}.{ex}");
        }

        /// <summary>
        /// GetTermDict groups the batch by term id. Every term's postings are appended to the term
        /// store, and terms already loaded in the container also get an in-memory container so
        /// loaded postings include the new documents. Terms not loaded are read from disk later by
        /// LoadTerms.
        /// </summary>
        public void AddToIndex(List<IndexDocument> documents)
        {
            if (!documents.FastAny())
            {
                return;
            }

            var temp = GetTermDict(documents);

            var fileRows = new List<FileRow>();
            var list = new List<TermDocumentContainer>();
            if (temp.FastAny())
            {
                foreach (var row in temp)
                {
                    long termId = row.Key;
                    if (_indexContainer.ContainsTerm(termId))
                    {
                        var temporary = new TermDocumentContainer(termId);
                        temporary.AddNoLock(row.Value);
                        list.Add(temporary);
                    }

                    fileRows.Add(new FileRow{id = termId, bytes = TermDocumentContainer.SerializeBytes(termId, row.Value)});
                }

                _fileDataBaseTerms.Write(fileRows);
            }
            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);

            if (list.FastAny())
            {
                _indexContainer.AddTerms(list);
            }
        }

        /// <summary>
        /// Same disk writes as AddToIndex, with term rows serialized in parallel, but term
        /// containers already in memory are not updated.
        /// </summary>
        public void AddToIndexFast(List<IndexDocument> documents)
        {
            if (!documents.FastAny())
            {
                return;
            }

            var temp = GetTermDict(documents);

            var fileRows = new ConcurrentBag<FileRow>();
            if (temp.FastAny())
            {
                Parallel.ForEach(temp, row =>
                {
                    long termId = row.Key;
                    var fileRow = new FileRow { id = termId, bytes = TermDocumentContainer.SerializeBytes(termId, row.Value) };
                    fileRows.Add(fileRow);
                });

                _fileDataBaseTerms.Write(fileRows.ToList());
            }
            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);
        }

        private void Add(List<IndexDocument> temp, bool addToIndex)
        {
            if (addToIndex)
            {
                AddToIndex(temp);
            }
            AddDocuments(temp);
        }

        /// <summary>
        /// Every document is cached with the value 3600 passed to its container, replacing any
        /// older entry for the same id. The count is refreshed to the cache size.
        /// </summary>
        private void AddDocuments(List<IndexDocument> temp)
        {
            lock (_lockDict)
            {
                foreach (var indexDocument in temp)
                {
                    _documents[indexDocument.Id] = new CacheContainer<IndexDocument>(indexDocument, 3600);
                }

                _count = _documents.Count;
            }
        }

        #region [.Filters.]

        /// <summary>
        /// Every filter is stored under the key "default".
        /// </summary>
        public void AddFilter(List<DocumentFilter> items)
        {
            Filter.Save(items, "default");
        }

        private readonly object _loadSync = new object();

        /// <summary>
        /// Creates the filter repository on first access in the index folder, double-checked under
        /// _loadSync.
        /// </summary>
        internal DocumentFilterRepository Filter
        {
            get
            {
                if (_filter == null)
                {
                    lock (_loadSync)
                    {
                        _filter ??= new DocumentFilterRepository(_folderName);
                    }
                }
                return _filter;
            }
        }

        private DocumentFilterRepository _filter;

        #endregion [.Filters.]

        /// <summary>
        /// Goes only into the memory index, not into the pending list, so SyncIndex never writes
        /// this document to disk.
        /// </summary>
        internal void SaveToMemory(IndexDocument document)
        {
            _memoryDocumentIndex.Save(new[] { document });
        }

        #region [.Get.]

        /// <summary>
        /// The result capacity comes from whichever id list is set, with Ids winning when both are.
        /// Memory-index hits come first, followed by documents read from disk.
        /// </summary>
        public override List<IndexDocument> Get(DocumentRequest request)
        {
            int len = 0;
            if (request.ArrayIds != null)
            {
                len = request.ArrayIds.Length;
            }

            if (request.Ids != null)
            {
                len = request.Ids.Count;
            }

            var result = new List<IndexDocument>(len);
            result.AddRange(_memoryDocumentIndex.Get(request));
            result.AddRange(GetShort(request));
            return result;
        }

        /// <summary>
        /// A null or empty input gives an empty list. Each external id is looked up on its own and
        /// may map to several internal ids, all of which are then fetched.
        /// </summary>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            if (externalIds == null)
            {
                return new List<IndexDocument>();
            }

            var ids = externalIds as string[] ?? externalIds.ToArray();
            if (!ids.Any())
            {
                return new List<IndexDocument>();
            }

            List<long> idsLong = new List<long>();

            foreach (var id in ids)
            {
                var res = _documentExternalIds.Find(new List<string> { id });
                if (res.FastAny())
                {
                    idsLong.AddRange(res);
                }
            }

            return Get(new DocumentRequest { Ids = idsLong });
        }

        #endregion [.Get.]

        /// <summary>
        /// Does nothing before ReadyForWrite. Only term ids not already in the container are read
        /// from disk, and rows that are already loaded or fail to deserialize are skipped. Rows
        /// with the same term id are merged into one container before they are added.
        /// </summary>
        public void LoadTerms(List<long> termIds)
        {
            if (IndexState < IndexState.ReadyForWrite)
            {
                return;
            }

            var terms = new List<long>(termIds.Count);
            foreach (var x in termIds)
            {
                if (!_indexContainer.ContainsTerm(x))
                {
                    terms.Add(x);
                }
            }

            if (terms.FastAny())
            {
                _fileDataBaseTerms.Read(terms, rows =>
                {
                    var termActions = new Dictionary<long, TermDocumentContainer>();
                    foreach (var row in rows)
                    {
                        if (_indexContainer.ContainsTerm(row.id))
                        {
                            continue;
                        }

                        var documentContainer = TermDocumentContainer.DeserializeBytes(row.bytes);
                        if (documentContainer == null)
                        {
                            continue;
                        }

                        var termId = documentContainer.TermId;

                        if (!termActions.ContainsKey(termId))
                        {
                            termActions.Add(termId, documentContainer);
                        }
                        else
                        {
                            termActions[termId].AddNoLock(documentContainer.Documents);
                        }
                    }

                    _indexContainer.AddTerms(termActions.Values.ToList());
                });
            }
        }

        /// <summary>
        /// Checks only the keys of the term store on disk and keeps the input order.
        /// </summary>
        public List<long> GetExistsTermIds(List<long> termIds)
        {
            var result = new List<long>(termIds.Count);

            foreach (var x in termIds)
            {
                if (_fileDataBaseTerms.ContainsKey(x))
                {
                    result.Add(x);
                }
            }

            return result;
        }

        /// <summary>
        /// Ids takes precedence over ArrayIds. The first pass gathers short-store positions for ids
        /// that are neither deleted nor cached and loads them into the cache without indexing. The
        /// second pass returns cached documents, skipping deleted ids, so ids unknown to the store
        /// are silently absent.
        /// </summary>
        private List<IndexDocument> GetShort(DocumentRequest request)
        {
            IEnumerable<long> ids = null;
            var len = 0;
            if (request.Ids != null)
            {
                len = request.Ids.Count;
                ids = request.Ids;
            }
            else if (request.ArrayIds != null)
            {
                ids = request.ArrayIds;
                len = request.ArrayIds.Length;
            }

            if (len == 0 || ids == null )
            {
                return new List<IndexDocument>();
            }

            var result = new List<IndexDocument>(len);
            
            var tempDocumentsToLoadFromShortStore = new List<FileRowPositionInfo>(len);
            foreach (var index in ids)
            {
                bool cached;
                lock (_lockDict)
                {
                    cached = _documents.ContainsKey(index);
                }
                if (_fileDataBaseDeleted.ContainsKey(index) || cached)
                {
                    continue;
                }

                if (_fileDataBaseShort.ContainsKey(index))
                {
                    tempDocumentsToLoadFromShortStore.Add(_fileDataBaseShort[index]);
                }
            }

            LoadShortDocuments(tempDocumentsToLoadFromShortStore, false);

            foreach (var index in ids.ToList())
            {
                if (_fileDataBaseDeleted.ContainsKey(index))
                {
                    continue;
                }

                bool found;
                CacheContainer<IndexDocument> container;
                lock (_lockDict)
                {
                    found = _documents.TryGetValue(index, out container);
                }
                if (found)
                {
                    var document = container.Value;
                    // For full requests, each field's text is rebuilt by joining the term values
                    // the repository returns with single spaces; for example, terms red and car
                    // give "red car".
                    if (request.IsShort == false)
                    {
                        foreach (var field in document._fields)
                        {
                            if (field.Terms != null)
                            {
                                var terms = _termRepository.Get(field._terms.Select(x => x.TermId).ToList());
                                field._value = string.Join(" ", terms.Select(x => x.Value));
                            }
                        }
                    }
                    result.Add(document);
                }
            }

            return result;
        }

        /// <summary>
        /// An empty row list skips the read. With addToStore left at true, loaded documents end up
        /// in the cache.
        /// </summary>
        private void LoadShortDocuments(List<FileRowPositionInfo> rows, bool addToIndex, bool addToStore = true)
        {
            if (rows.Count > 0)
            {
                _fileDataBaseShort.Read(rows, list =>
                {
                    MapDataFromDisk(addToIndex, addToStore, list);
                });
            }
        }

        /// <summary>
        /// When storing, documents are cached and optionally indexed. Otherwise they are only
        /// indexed through the fast path and never cached.
        /// </summary>
        private void MapDataFromDisk(bool addToIndex, bool addToStore, List<FileRow> list)
        {
            List<IndexDocument> temp1 = MapShort(list);
            if (addToStore)
            {
                Add(temp1, addToIndex);
            }
            else
            {
                AddToIndexFast(temp1);
            }
        }

        public IIndexTermDocumentContainer GetIndex()
        {
            return _indexContainer;
        }

        public long Sequence()
        {
            return _sequence.Count;
        }

        public IndexState State()
        {
            return IndexState;
        }

        /// <summary>
        /// Returns the cache size, or the highest id after Import, not the number of documents on
        /// disk.
        /// </summary>
        public long GetCount()
        {
            return _count;
        }

        public void Dispose()
        {
            Close(true);
        }

        /// <summary>
        /// Closes the term container and swaps in an empty cache under the cache lock.
        /// </summary>
        public void Clear()
        {
            lock (_lockDict)
            {
                _indexContainer?.Close();
                _documents = new Dictionary<long, CacheContainer<IndexDocument>>();
                _count = 0;
            }
        }

        public long SizeOf()
        {
            return -1;
        }

        public override IndexDocument Get(long id)
        {
            return this.Get(new DocumentRequest { ArrayIds = new long[] { id } }).FirstOrDefault();
        }

        public override string ToString()
        {
            return _name ?? "";
        }

        public void CopyTo(IDocumentIndex documentIndex)
        {
        }

        #region [.stream.]

        public void Stream(Stream stream, string type)
        {
        }

        /// <summary>
        /// Writes a 48-byte header of three long pairs (start, length) in machine byte order, then
        /// the term repository, row info and data sections. Starts are relative to the end of the
        /// header; for example, sections of 100, 40 and 900 bytes give (0,100), (100,40) and
        /// (140,900).
        /// </summary>
        public void Export(Stream stream)
        {
            MemoryStream streamTermRepository = new MemoryStream();
            TermRepository.Export(streamTermRepository);

            List<byte> bytes = new List<byte>();
            long startPosition = 0;
            bytes.AddRange(BitConverter.GetBytes(startPosition));
            bytes.AddRange(BitConverter.GetBytes(streamTermRepository.Length));
            startPosition = startPosition + streamTermRepository.Length;
            streamTermRepository.Position = 0;

            MemoryStream streamData = new MemoryStream();
            MemoryStream streamRowInfo = new MemoryStream();

            var skip = 0;
            const int take = 200;

            // Pending documents not yet synced are exported first, then the short store in pages
            // of 200, each page fetched from inside the previous read callback.
            FileBaseHelper.ExportDocument(_newDocuments.ToList(), streamData, streamRowInfo);
            var rows = _fileDataBaseShort.Values.Skip(skip).Take(take).ToList();
            while (rows.FastAny())
            {
                _fileDataBaseShort.Read(rows, list =>
                {
                    FileBaseHelper.ExportDocument(MapShort(list), streamData, streamRowInfo);
                    skip += take;
                    rows = _fileDataBaseShort.Values.Skip(skip).Take(take).ToList();
                });
            }

            bytes.AddRange(BitConverter.GetBytes(startPosition));
            bytes.AddRange(BitConverter.GetBytes(streamRowInfo.Length));
            startPosition = startPosition + streamRowInfo.Length;
            streamRowInfo.Position = 0;

            bytes.AddRange(BitConverter.GetBytes(startPosition));
            bytes.AddRange(BitConverter.GetBytes(streamData.Length));
            startPosition = startPosition + streamData.Length;
            streamData.Position = 0;

            stream.Write(bytes.ToArray(), 0, bytes.Count);
            streamTermRepository.CopyTo(stream);
            streamRowInfo.CopyTo(stream);
            streamData.CopyTo(stream);
            stream.Flush();
        }

        /// <summary>
        /// Reads the 48-byte header as six longs but uses only the lengths at odd positions,
        /// reading the sections in order. Rows are imported with 500 passed to the reader and keep
        /// their stored ids. The sequence then jumps to the highest id and a forced sync writes
        /// everything to disk.
        /// </summary>
        public void Import(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            // read metadata
            var buff = new byte[48];
            stream.Read(buff, 0, buff.Length);
            long[] array = UnsafeMappingHelper.MapLong(buff);

            // import term repository
            MemoryStream streamTermRepository = ReadSection(stream, array[1]);
            TermRepository.Import(streamTermRepository);

            MemoryStream streamRowInfo = ReadSection(stream, array[3]);

            MemoryStream streamData = ReadSection(stream, array[5]);

            var list = new List<IndexDocument>();
            var maxId = 0L;
            FileBaseHelper.ReadLinesMemory(streamRowInfo, (rowInfos, l) =>
            {
                var nrowInfos = rowInfos.Where(x => x != null).ToList();
                var rows = FileBaseHelper.ReadMemoryRows(streamData, nrowInfos);
                list = rows.Map();
                SaveToMemoryAndIndexing(list, false);
                foreach (var doc in list)
                {
                    if (maxId < doc.Id)
                    {
                        maxId = doc.Id;
                    }
                }
            }, 500);

            _sequence.SetCount(maxId);
            this.SyncIndex(IndexState.Ready, true);
            _count = maxId;
        }

        /// <summary>
        /// Forces a sync whatever the pending count, but only while the state is Ready.
        /// </summary>
        public void Flush()
        {
            this.SyncIndex(IndexState.Ready, true);
        }

        /// <summary>
        /// Rejects a negative length, one above Array.MaxLength, or one beyond the rest of a
        /// seekable stream. It copies in 80 KB chunks, throws if the stream ends early and rewinds
        /// the section for the caller.
        /// </summary>
        private static MemoryStream ReadSection(Stream stream, long length)
        {
            if (length < 0 || length > Array.MaxLength || (stream.CanSeek && length > stream.Length - stream.Position))
            {
                throw new InvalidDataException($"Invalid section length: {length}");
            }

            var section = new MemoryStream();
            var buffer = new byte[81920];
            var remaining = length;
            while (remaining > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    throw new InvalidDataException("Unexpected end of stream.");
                }
                section.Write(buffer, 0, read);
                remaining -= read;
            }
            section.Position = 0;
            return section;
        }

        #endregion [.stream.]
    }
}
