/*
 * Keeps a document index on disk and holds newly saved documents in memory until they are written
 * out. Saved documents are staged in a batch and given ids from a sequence. Each is serialized and
 * appended to a temp file under Temp, and also added to an in-memory index so searches find it at
 * once. A repeater runs every 3000 ms; once 999 documents are pending, or when forced, it
 * term-indexes them, writes short rows and term rows to disk files, drops the temp files and
 * rebuilds the memory index. Reading IsReady loads the index lazily: headers load in parallel and
 * leftover temp files are replayed. IndexState gates writers, and reads merge memory results with
 * short documents loaded from disk into a cache.
 */
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Queues;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes
{
    /// <summary>
    /// Holds three file databases (short documents, term postings, deleted ids), a lazily loaded
    /// cache of short documents, and an in-memory index for documents that are not yet synced. Five
    /// lock objects split the work: _lockIndex for pending documents, _syncTemp for temp files,
    /// _lockDict for the cache, _lockFile for disk closes and writes, and _lockLoadFile for
    /// loading.
    /// </summary>
    public sealed class DiskDocumentIndex : DocumentIndexBase, IDocumentIndex
    {
        #region Fields

        /// <summary>
        /// Prefix for the timing-log label written around each term-indexing pass in TermIndex.
        /// </summary>
        private static string _termIndexingLockKey = "Indexed";
        /// <summary>
        /// Folder under the index folder holding incremental files of documents that are saved but
        /// not yet synced; LoadIndexMetaInfo replays any *.idb files left here.
        /// </summary>
        private readonly string _folderNameTemp;
        private readonly object _syncTemp = new object();
        /// <summary>
        /// Temp databases written since the last sync, guarded by _syncTemp. SyncIndex swaps them
        /// out and drops them only after the short rows are on disk.
        /// </summary>
        private List<IFileDataBaseV2> _tempDocuments;
        private readonly string _folderName;
        private readonly string _name;
        private readonly ILocalLogger _localLogger;
        /// <summary>
        /// Starts at -1. SaveToTemp draws new ids from Increment, and on load the count is set from
        /// Meta.info or the highest stored id.
        /// </summary>
        private readonly Sequence _sequence = new Sequence(-1);
        /// <summary>
        /// Text file holding only the sequence count, written by SaveIndexInfo and read back by
        /// LoadIndexMetaInfo.
        /// </summary>
        private readonly string _fileNameInfo;
        private readonly object _lockFile = new object();
        private readonly object _lockLoadFile = new object();
        private readonly object _lockDict = new object();
        private readonly object _lockIndex = new object();
        /// <summary>
        /// Cache of short documents loaded from disk, keyed by id and guarded by _lockDict.
        /// GetShort fills it and Delete removes entries from it.
        /// </summary>
        private Dictionary<long, IndexDocument> _documents = [];
        /// <summary>
        /// Documents saved since the last sync, guarded by _lockIndex. The same documents are also
        /// held in _memoryDocumentIndex so they are searchable before the sync.
        /// </summary>
        private List<IndexDocument> _newDocuments = [];
        private bool _isReady;
        /// <summary>
        /// Mirrors the cache size after AddDocuments and is reset by Clear; Import overwrites it
        /// with the highest imported id.
        /// </summary>
        private long _count;
        private readonly object _lockFileRepository = new object();
        /// <summary>
        /// Index for unsynced documents. LoadIndexMetaInfo creates it, so it stays null until
        /// loading has run.
        /// </summary>
        private IDocumentIndex _memoryDocumentIndex;
        private readonly IFileDataBaseV2 _fileDataBaseShort;
        private readonly IFileDataBaseV4 _fileDataBaseTerms;
        private readonly FileDataBaseDeleted _fileDataBaseDeleted;
        private TaskRepeater _repeater;
        private readonly object _syncReadyTask = new object();
        /// <summary>
        /// Set when the constructor had to create the folder. IsReady then initializes
        /// synchronously, and LoadIndexMetaInfo skips reading headers, since no files exist yet.
        /// </summary>
        private bool _isNewIndex = false;
        private Task _isReadyTask;
        /// <summary>
        /// Staging area between the public Save calls and SaveToTemp, which drains it with Get.
        /// </summary>
        private readonly ShardDocumentBatch _batch = new ShardDocumentBatch("-1");
        private readonly object _loadSync = new object();
        /// <summary>
        /// Temp file currently receiving writes; reset by SyncIndex so the next save opens a fresh
        /// file.
        /// </summary>
        private FileDataBaseIncremental _lastTemp;
        /// <summary>
        /// True when the getter below created the term repository itself; Close then clears and
        /// disposes it, and leaves an injected repository alone.
        /// </summary>
        private bool _useLocalTermRepository;
        #endregion  
         
        /// <summary>
        /// When no repository was injected, a FileTermRepository is created in the index folder
        /// under a double-checked lock. An existing repository that is not ready gets TryLoad on
        /// every access, so reading this property can start loading.
        /// </summary>
        public override ITermRepository TermRepository 
        {
            get
            {
                if (_termRepository == null) 
                {
                    lock (_lockFileRepository)
                    {
                        if (_termRepository == null)
                        {
                            _termRepository = new FileTermRepository(_folderName, _localLogger);
                        }

                        _useLocalTermRepository = true;
                    }
                }
                else if(!_termRepository.IsReady())
                {
                    _termRepository.TryLoad();
                }

                return _termRepository;
            }
        }

        #region Constructor
        /// <summary>
        /// Uses an IndexWordSelector and passes through the chain below down to the full
        /// constructor.
        /// </summary>
        public DiskDocumentIndex(string folderName,  string name) : this(folderName, name, new IndexWordSelector())
        {
        }

        /// <summary>
        /// Wraps the selector in a DefaultMorphology and leaves the term repository null, so the
        /// getter creates one on demand.
        /// </summary>
        public DiskDocumentIndex(string folderName, string name,  IWordSelector wordSelector)
            : this(folderName, name, new DefaultMorphology(wordSelector), null, wordSelector)
        {
        }

        public DiskDocumentIndex(string folderName, string name, IMorphology morphology)
            : this(folderName, name, morphology, null, new IndexWordSelector(), null)
        {

        }

        public DiskDocumentIndex(string folderName, string name, IMorphology morphology, IWordSelector wordSelector, ILocalLogger localLogger = null)
            : this(folderName, name, morphology, null, wordSelector, localLogger)
        {
        }

        /// <summary>
        /// Resolves the folder to folderName/name when a name is given and creates it if missing,
        /// which marks the index as new. It then builds the searcher, the file databases and the
        /// Temp folder. The sync repeater starts immediately, but SyncIndex does nothing until the
        /// state reaches Ready.
        /// </summary>
        public DiskDocumentIndex(string folderName, string name, IMorphology morphology, ITermRepository termRepository,
            IWordSelector wordSelector, ILocalLogger localLogger = null) : base(termRepository, morphology, wordSelector)
        {
            _folderName = folderName;
            if (!string.IsNullOrEmpty(name))
            {
                _folderName = Path.Combine(_folderName, name);
            }
            
            _name = name;
            _localLogger = localLogger;
                            
            if (!Directory.Exists(_folderName))
            {
                _isNewIndex = true;
                Directory.CreateDirectory(_folderName);
            }

            _indexSearcher = new Searcher.IndexSearcher(this, Morphology, localLogger);
            _fileNameInfo = Path.Combine(_folderName, "Meta.info");
            _documentExternalIds = new DiskDocumentExternalIdsRepository(_folderName);
            // Starts with capacity 100; LoadIndexMetaInfo replaces it with one sized to the stored
            // term count.
            _indexContainer = new IndexTermDocumentContainer(100);
            _fileDataBaseShort = new FileDataBaseIncremental(_folderName, "ShortDocuments", localLogger);
            _fileDataBaseDeleted = new FileDataBaseDeleted(_folderName, "Deleted", localLogger);
            _fileDataBaseTerms = new FileDb4IncrementalBytes(_folderName, "Terms", localLogger);
            _folderNameTemp = Path.Combine(_folderName, "Temp");
            _tempDocuments = new List<IFileDataBaseV2>();
            if (!Directory.Exists(_folderNameTemp))
            {
                Directory.CreateDirectory(_folderNameTemp);
            }

            // Each tick calls SyncIndex with its defaults, so it only syncs while the state is
            // Ready and at least 999 documents are pending.
            _repeater = new TaskRepeater(() =>
            {
                SyncIndex();
            }, 3000, _localLogger);

            _repeater.Start();
        }

        #endregion
        /// <summary>
        /// Reading this property starts loading. In states ordered after Ready it only reports
        /// readiness. Otherwise, while loading has not started, it runs InitIndex: inline for a new
        /// index, or queued on IndexLoadQueue for an existing one. The queued task is kept so
        /// concurrent readers do not queue it twice.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (IndexState > IndexState.Ready)
                {
                    return _isReady && TermRepository.IsReady();
                }

                if (!IsLoadStartOrReady)
                {
                    if (_isReadyTask == null || _isReadyTask.IsCompleted)
                    {
                        lock (_syncReadyTask)
                        {
                            // Rechecked under the lock because another thread may have queued the
                            // load between the first check and taking the lock.
                            if (_isReadyTask == null || _isReadyTask.IsCompleted)
                            {
                                if (_isNewIndex)
                                {
                                    InitIndex();
                                }
                                else
                                {
                                    var task = IndexLoadQueue.Instance.Add(() =>
                                    {
                                        InitIndex();
                                        // Clearing the task after loading lets a later read start
                                        // a new attempt if this one left the index unloaded.
                                        _isReadyTask = null;
                                    }, default);

                                    _isReadyTask = task;
                                }
                            }
                         }
                    }
                }

                // Same result as _isReady && TermRepository.IsReady(); the term repository is only
                // consulted once documents are loaded.
                return _isReady ? TermRepository.IsReady() : _isReady;
            }
        }

        /// <summary>
        /// Returns at once if loading started elsewhere. Any exception sets the Error state and
        /// message and is rethrown; in the queued case it ends up in the queue's task.
        /// </summary>
        private void InitIndex()
        {
            if (IsLoadStartOrReady)
            {
                return;
            }

            try
            {
                // Called for the getter's side effect, which creates the repository or triggers
                // TryLoad before Load needs it.
                TermRepository.IsReady();
                Load();
            }
            catch (Exception e)
            {
                IndexState = IndexState.Error;
                ErrorMessage = e.ToString();
                throw;
            }
        }

        /// <summary>
        /// Runs only when the current state equals state and, unless forced, at least 999 documents
        /// are pending. For example, 500 pending documents are left alone on a repeater tick but
        /// written out by Flush or Close.
        /// </summary>
        private void SyncIndex(IndexState state = IndexState.Ready, bool force = false)
        {
            if (IndexState != state)
            {
                return;
            }

            if (_newDocuments.Count < 999 && !force)
            {
                return;
            }

            List<IndexDocument> localNewDocuments = null;
            // The temp list is taken and _lastTemp reset before _lockIndex, so later saves open a
            // new temp file that this sync will not drop.
            var localTemp = new List<IFileDataBaseV2>(capacity: 0);
            lock (_syncTemp)
            {
                localTemp = _tempDocuments.ToList();
                _lastTemp = null;
                _tempDocuments.Clear();
            }

            lock (_lockIndex)
            {
                // Rechecked under _lockIndex, because another caller may have synced since the
                // checks above.
                if (IndexState == state && _newDocuments.FastAny())
                {
                    localNewDocuments = _newDocuments.ToList();
                    // A list that grew past 999 is replaced with a fresh one of capacity 1000
                    // rather than cleared, so its large backing array is released.
                    if (_newDocuments.Count > 999)
                    {
                        _newDocuments = new List<IndexDocument>(1000);
                    }
                    else
                    {
                        _newDocuments.Clear();
                    }

                    var saved = false;
                    try
                    {
                        // The state moves to ClearMemory and then Sync; CheckIndex makes writers
                        // wait while it is Sync.
                        IndexState = IndexState.ClearMemory;
                        //Clear document cache 
                        _memoryDocumentIndex.Clear();
                        IndexState = IndexState.Sync;
                        // Term-indexes the pending documents and appends their short rows; on
                        // success the temp files holding the same documents can be dropped.
                        SaveLocal(localNewDocuments, null);
                        saved = true;
                        foreach (var dataBase in localTemp)
                        {
                            dataBase.Drop();
                        }
                    }
                    catch (Exception e)
                    {
                        _localLogger?.Error(e.Message, e);
                        // If the short rows were not written, the pending documents go back to the
                        // front of the list and into the memory index, and the temp files go back
                        // into the list. Setting localNewDocuments to null skips the indexing step
                        // below. A failure after saving is only logged.
                        if (!saved)
                        {
                            _newDocuments.InsertRange(0, localNewDocuments);
                            _memoryDocumentIndex.Save(localNewDocuments.ToArray());
                            lock (_syncTemp)
                            {
                                _tempDocuments.InsertRange(0, localTemp);
                            }

                            localNewDocuments = null;
                        }
                    }
                    finally
                    {
                        // The state returns to Ready whether or not the save worked.
                        IndexState = IndexState.Ready;
                    }
                }
            }

            // Outside _lockIndex, term rows are written and the container updated. Then the memory
            // index is rebuilt from documents that arrived during the sync, because it was cleared
            // above.
            if (localNewDocuments.FastAny())
            {
                AddToIndex(localNewDocuments);
                _documentExternalIds.Save();
                lock (_lockIndex)
                {
                    _memoryDocumentIndex.Clear();
                    if (_newDocuments.FastAny())
                    {
                        _memoryDocumentIndex.Save(_newDocuments.ToArray());
                    }
                }

                IndexState = IndexState.Ready;
            }
        }

        /// <summary>
        /// An empty result with IsReady false is returned until the index is loaded. Otherwise the
        /// disk index and the memory index are both searched, and memory results, tagged with shard
        /// "Memory", are added only when at least one of them found documents.
        /// </summary>
        public override TopFieldDocsShard Search(SearchQueryRequest request)
        {
            //Clone request because request will mutate
            var shardResults = new TopFieldDocsShard()
            {
                ShardResult = new List<TopFieldDocs>(),
                IsReady = false
            };

            if (IsReady)
            {
                shardResults.IsReady = true;
                var requestForMemory = request.Clone();
                var result = base.Search(request);
                shardResults.ShardResult.AddRange(result.ShardResult);
                var resultMemory = _memoryDocumentIndex.Search(requestForMemory);
                resultMemory.ShardResult.ForEach(x => x.Shard = "Memory");
                if (resultMemory.ShardResult.Any(x => x.FoundDocs.Count > 0))
                {
                    shardResults.ShardResult.AddRange(resultMemory.ShardResult);
                }
                return shardResults;
            }

            return shardResults;
        }

        /// <summary>
        /// CheckIndex can block or throw before anything is staged. This overload never syncs; the
        /// repeater does that later.
        /// </summary>
        public void Save(params IndexDocument[] items)
        {
            CheckIndex();
            _batch.AddRange(items);
            SaveToTemp();
        }

        /// <summary>
        /// Same as the array overload, but it also syncs at once when more than 30000 documents are
        /// pending, provided the state is Ready.
        /// </summary>
        public void Save(List<IndexDocument> items)
        {
            CheckIndex();
            _batch.AddRange(items);
            SaveToTemp();
            if (_newDocuments.Count > 30000)
            {
                SyncIndex();
            }
        }

        /// <summary>
        /// Drains the batch. In parallel, each document with fields gets a new id (unless increment
        /// is false, as Import passes to keep incoming ids) and a FileRow built from its serialized
        /// form. Documents without fields keep their id and row but stay in the batch passed on
        /// below.
        /// </summary>
        private void SaveToTemp(bool increment = true)
        {
            CheckIndex();
            Encoding utFe = Encoding.UTF8;
            var items = _batch.Get();
            if (items.FastAny())
            {
                Parallel.ForEach(items, indexDocument =>
                {
                    if (!indexDocument._fields.FastAny())
                    {
                        return;
                    }

                    if (increment)
                    {
                        indexDocument._id = _sequence.Increment();
                    }

                    var serialize = new IndexDocumentData(indexDocument);
                    var json = serialize.Serialize();
                    // The row text is the JSON, UTF-8 encoded, as Base64, followed by a newline;
                    // those characters are then UTF-8 encoded again as the row bytes.
                    var text = Convert.ToBase64String(utFe.GetBytes(json)) + Environment.NewLine;
                    indexDocument.FileRow = new FileRow()
                    {
                        id = indexDocument._id,
                        bytes = Encoding.UTF8.GetBytes(text)
                    };
                });
                // The memory index save runs alongside the temp-file write and is awaited inside
                // _lockIndex. SyncIndex, which takes the same lock, then never sees documents in
                // _newDocuments that are missing from the memory index.
                var taskMemorySave = Task.Factory.StartNew(() =>
                {
                    _memoryDocumentIndex.Save(items);
                });
                lock (_lockIndex)
                {
                    GetTempFileDataBaseIncremental().Write(items);
                    _newDocuments.AddRange(items);
                    taskMemorySave.Wait();
                }
            }
        }

        /// <summary>
        /// Rolls over to a new GUID-named temp file once the current file's MaxId passes 40000. The
        /// file is added to the list under _syncTemp, the same lock SyncIndex uses to swap the
        /// list.
        /// </summary>
        private FileDataBaseIncremental GetTempFileDataBaseIncremental()
        {
            if (_lastTemp == null || _lastTemp.MaxId > 40000)
            {
                lock (_syncTemp)
                {
                    if (_lastTemp == null || _lastTemp.MaxId > 40000)
                    {
                        _lastTemp = new FileDataBaseIncremental(_folderNameTemp, Guid.NewGuid().ToString(), _localLogger);
                        _tempDocuments.Add(_lastTemp);
                    }
                }
            }

            return _lastTemp;
        }

        /// <summary>
        /// Polls every 300 ms while a sync runs, logging each time. If the state is still below
        /// ReadyForWrite, or IsReady is false (which can start loading), it sleeps 4000 ms once and
        /// throws if the index is still not writable. A first save on a cold index can therefore
        /// take about four seconds.
        /// </summary>
        private void CheckIndex()
        {
            while (State() == IndexState.Sync)
            {
                _localLogger?.Info("Wait while index is sync: " + _name);
                Thread.Sleep(300);
            }

            if (State() < IndexState.ReadyForWrite || !IsReady)
            {
                Thread.Sleep(4000);
                if (State() < IndexState.ReadyForWrite || !TermRepository.IsReady())
                {
                    throw new InvalidOperationException($"{_name} Index is not ready for save. State:{State()}");
                }
            }
        }

        /// <summary>
        /// Resolves the external ids through memory and disk, marks each document Deleted and
        /// evicts it from the cache. The ids are then appended to the deleted database, which
        /// GetShort checks to hide them afterwards.
        /// </summary>
        public void Delete(IEnumerable<string> externalIds)
        {
            IEnumerable<IndexDocument> documents = Get(externalIds);
            List<long> ids;
            lock (_lockDict)
            {
                foreach (IndexDocument indexDocument in documents)
                {
                    indexDocument._documentType = DocumentType.Deleted;
                    if (_documents.ContainsKey(indexDocument.Id))
                    {
                        _documents.Remove(indexDocument.Id);
                    }
                }
            }

            ids = documents.Select(x => x.Id).ToList();
            _fileDataBaseDeleted.Write(ids);
        }
        
        /// <summary>
        /// Closes the index with a forced sync, drops the temp files, deletes the whole index
        /// folder and stops the repeater. The index then stays in the Delete state.
        /// </summary>
        public void Drop()
        {
            Close(true);
            IndexState = IndexState.Close;
            lock (_lockIndex)
            {
                foreach (var fileDataBase in _tempDocuments)
                {
                    fileDataBase.Drop();
                }

                FileIoHelper.Delete(_folderName);
                IndexState = IndexState.Delete;
                _repeater.Dispose();
            }
        }

        public void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Does nothing while in ReadRowsDisk or before loading. Otherwise, under _lockFile, it
        /// flushes pending documents, clears the cache and closes the file databases. The inner
        /// lock SaveLocal takes on _lockFile is reentrant, so it does not block. Only a term
        /// repository created by this class is disposed.
        /// </summary>
        public void Close(bool wait)
        {
            if (IndexState == IndexState.ReadRowsDisk)
            {
                return;
            }

            if (!_isReady)
            {
                return;
            }

            lock (_lockFile)
            {
                SyncIndex(state: IndexState.Ready, force: true);
                Clear();
                _fileDataBaseTerms.Close(false);
                _fileDataBaseDeleted.Close();
                _fileDataBaseShort?.Close(false);
                _isReady = false;
                IndexState = IndexState.Close;
                _indexContainer.Close();
                _documentExternalIds.Clear();
                if (_useLocalTermRepository && _termRepository != null)
                {
                    _termRepository.Clear();
                    _termRepository.Dispose();
                    _termRepository = null;
                }
            }
        }

        /// <summary>
        /// Only when Ready and loaded; the terms file does the work.
        /// </summary>
        public void Reindex()
        {
            if (IndexState !=  IndexState.Ready || !_isReady)
            {
                return;
            }

            _fileDataBaseTerms.Reindex();
        }

        /// <summary>
        /// Pages through stored short rows 200 at a time. Each read callback saves the mapped
        /// documents and fetches the next page, and the loop ends on an empty page. Pending
        /// unsynced documents are saved last.
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            int skip = 0;
            int take = 200;
            var rows = _fileDataBaseShort.Values.Skip(skip).Take(take).ToList();
            while (rows.FastAny())
            {
                _fileDataBaseShort.Read(rows, (list) =>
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


        public Entities.IndexRepositoryInfo GetIndexInfo()
        {
            // Term and index counts are read only in the Ready state and reported as 0 otherwise.
            bool isReady = IndexState == IndexState.Ready;
            return new Entities.IndexRepositoryInfo
            {
                Name = _name,
                InMemoryTermCount = isReady ? _indexContainer.InMemoryTermCount : 0,
                TermCount = isReady ? _fileDataBaseTerms.Count : 0,
                IndexSize = isReady ? _indexContainer.Count : 0,
                LoadDocumentCount = GetCount(),
                UniqueCount = _documentExternalIds.Count,
                Total = Sequence(),
                IsReady = _isReady,
                State = IndexState,
                TermRepositoryInfo = _termRepository?.GetInfo(),
                ErrorMessage = ErrorMessage
            };
        }

        /// <summary>
        /// Uses the list when it has items, otherwise the array. Either way the documents are
        /// term-indexed, the term repository and Meta.info are saved, and short rows are appended.
        /// When both are empty, nothing is written.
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
                lock (_lockFile)
                {
                    _fileDataBaseShort.Write(indexDocuments);
                }

                return;
            }

            if (array.FastAny())
            {
                len = array.Length;
                TermIndex(array, len);
                TermRepository.Save();
                SaveIndexInfo();
                lock (_lockFile)
                {
                    _fileDataBaseShort.Write(array);
                }

                return;
            }
        }

        /// <summary>
        /// In parallel, fills any missing field terms with GetTerms and replaces each document's
        /// FileRow with its short serialized form, keyed by Id. Documents without fields are left
        /// unchanged.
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
                    
                    foreach (var docField in doc._fields)
                    {
                        if (!docField._terms.FastAny())
                        {
                            docField._terms = GetTerms(docField);
                        }
                    }

                    var text = DocumentExtensions.SerializeShortBytes(doc);
                    doc.FileRow = new FileRow()
                    {
                        id = doc.Id,
                        bytes = encoding.GetBytes(text)
                    };
                });
            }
        }

        /// <summary>
        /// Writes the sequence count as plain text, overwriting the file.
        /// </summary>
        private void SaveIndexInfo()
        {
            File.WriteAllText(_fileNameInfo, _sequence.Count.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Asks for ids 0 through top-1; for top = 3 that is 0, 1 and 2.
        /// </summary>
        public IEnumerable<IndexDocument> Get(int top)
        {
            long[] arrayIds = new long[top];
            for (int i = 0; i < top; i++)
            {
                arrayIds[i] = i;
            }

            return Get(new DocumentRequest
            {
                ArrayIds = arrayIds
            });
        }

        public override IEnumerable<IndexDocument> Get(List<long> ids)
        {
            return Get(new DocumentRequest() { Ids = ids, IsShort = true });
        }

        /// <summary>
        /// Checked again under _lockLoadFile; StartMapFromDisk is set before the work so other
        /// callers see a load in progress and return. If LoadIndexMetaInfo ended in Error, _isReady
        /// stays false. Otherwise the state it left (ReadyForWrite) moves on to Ready.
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
        }
        /// <summary>
        /// True once documents are loaded, or once the state is at or after StartMapFromDisk in the
        /// enum order.
        /// </summary>
        private bool IsLoadStartOrReady => _isReady || IndexState >= IndexState.StartMapFromDisk;
        /// <summary>
        /// Decodes rows in parallel, so the output order can differ from the input. Rows with null
        /// bytes are skipped. A decoded id of 0 is replaced by the row id. A row that fails to
        /// decode is logged and stands in as an empty document with the row's id.
        /// </summary>
        private List<IndexDocument> MapShort(List<FileRow> list)
        {
            var temp = new List<IndexDocument>(list.Count);
            var enc = Encoding.UTF8;
            Parallel.ForEach(list, row =>
            {
                try
                {
                    var bytes = row.bytes;
                    if (bytes == null)
                    {
                        return;
                    }
                    var document = enc.GetString(bytes).MapFromShort();
                    if (document._id == 0)
                    {
                        document._id = row.id;
                    }
                    lock (temp)
                    {
                        temp.Add(document);
                    }
                }
                catch(Exception ex)
                {
                    Log($"Cannot load short row:{row.id}, {_name}", ex);
                    lock (temp)
                    {
                        temp.Add(new IndexDocument(string.Empty, row.id));
                    }
                }
            });

            return temp;
        }

        /// <summary>
        /// Reads maxId from Meta.info; it stays 0 if the file is missing or unparsable. It returns
        /// if loading already reached LoadIndex. The memory index is created here, so it exists
        /// before any save or sync uses it.
        /// </summary>
        private void LoadIndexMetaInfo()
        {
            long maxId = 0;
            if (File.Exists(_fileNameInfo))
            {
                long.TryParse(File.ReadAllText(_fileNameInfo, Encoding.UTF8), out maxId);
            }

            if (IndexState >= IndexState.LoadIndex)
            {
                return;
            }

            IndexState = IndexState.LoadIndex;

            _memoryDocumentIndex = new InternalMemoryDocumentIndex(TermRepository, Morphology, WordSelector);

            Task[] taskArray = null;
            // For an existing index, term headers, external-id sizing, short-row headers and
            // deleted ids load as four tasks on InternalIndexLoadQueue, which are then awaited
            // together.
            if (!_isNewIndex)
            {
                var loadTermABuffers = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "Load term index " + _name))
                    {
                        // Capacity is maxId plus 10000, and the container is sized to the loaded
                        // term count plus 100.
                        _fileDataBaseTerms.LoadHeaders((int)maxId + 10000);
                        _indexContainer = new IndexTermDocumentContainer((int)_fileDataBaseTerms.Count + 100);
                    }
                }, default);

                var localIndexShort = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "End read externalId:" + _name))
                    {
                        _indexContainer.Set(_documentExternalIds.Count);
                    }
                }, default);

                var headersShort = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "End read headers of short documents:" + _name))
                    {
                        _fileDataBaseShort.ReadHeaders((int)maxId);
                    }
                }, default);
             
                var loadDeleted = InternalIndexLoadQueue.Instance.Add(() =>
                {
                    using (new TimingLog(_localLogger, "End read deleted documents:" + _name))
                    {
                        _fileDataBaseDeleted.LoadHeaders();
                    }
                }, default);

                taskArray = new[] { headersShort, localIndexShort, loadTermABuffers, loadDeleted };
            }

            if (taskArray != null)
            {
                Task.WaitAll(taskArray);
            }

            // The short file can hold ids beyond Meta.info, for example when a sync wrote rows but
            // not the info file. Taking the larger value keeps new ids from reusing stored ones.
            if (maxId < _fileDataBaseShort.MaxId)
            {
                maxId = _fileDataBaseShort.MaxId;
            }

            _sequence.SetCount(maxId);
            SaveIndexInfo();
            var documents = new List<IndexDocument>();
            IndexState = IndexState.TempLoad;
            // Replays temp files left by an earlier run. Each is exported in chunks, flushed to
            // disk every time more than 10000 documents collect, and dropped once fully saved. Any
            // failure sets Error and stops loading.
            var filesTempFolder = Directory.GetFiles(_folderNameTemp, "*.idb");
            if (filesTempFolder.FastAny())
            {
                foreach (var fileName in filesTempFolder)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    // Opens the file by its name without extension; for example abc.idb opens
                    // database abc.
                    var db = new FileDataBaseIncremental(_folderNameTemp, fileInfo.Name.Replace(fileInfo.Extension, ""), _localLogger);
                    try
                    {
                        db.Export((list) =>
                        {
                            documents.AddRange(list.Map());
                            if (documents.Count > 10000)
                            {
                                maxId = SaveFromTemp(documents, maxId);
                                documents.Clear();
                            } 
                        });

                        maxId = SaveFromTemp(documents, maxId);
                        documents.Clear();
                        lock (_syncTemp)
                        {
                            db.Drop();
                        }
                    }
                    catch (Exception e)
                    {
                        IndexState = IndexState.Error;
                        ErrorMessage = e.ToString();
                        _localLogger?.Error(e.Message, e);
                        return;
                    }
                }
            }

            var isError = false;
            // Every faulted load task adds its exception to ErrorMessage and puts the index in
            // Error.
            if (taskArray != null)
            {
                foreach (var task in taskArray)
                {
                    if (task.IsFaulted)
                    {
                        _localLogger?.Error($"{task.Exception}");
                        IndexState = IndexState.Error;
                        ErrorMessage = ErrorMessage + task.Exception + Environment.NewLine;
                        isError = true;
                        task.Dispose();
                    }
                }
            }

            if (isError)
            {
                return;
            }

            // A fresh cache; the state then steps through to ReadyForWrite, which CheckIndex
            // requires for saves.
            _documents = new Dictionary<long, IndexDocument>(2000);
            IndexState = IndexState.ReadRowsDisk;
            IndexState = IndexState.Reindex;

            _isNewIndex = false;
            IndexState = IndexState.ReadyForWrite;
        }

        /// <summary>
        /// Waits, polling every 100 ms, until the term repository is ready. The sequence is raised
        /// to the chunk's highest id, and the documents are then written, indexed and their
        /// external ids saved. The returned count becomes the caller's new maxId.
        /// </summary>
        private long SaveFromTemp(List<IndexDocument> documents, long maxId)
        {
            //Save the rest files
            using (new TimingLog(_localLogger, "Load from temp index " + _name))
            {
                while (!TermRepository.IsReady())
                {
                    Thread.Sleep(100);
                }

                if (documents.FastAny())
                {
                    var lastId = documents.Max(x => x.Id);
                    if (lastId > _sequence.Count)
                    {
                        _sequence.SetCount(lastId);
                    }

                    SaveLocal(documents, null);
                    AddToIndex(documents);
                    _documentExternalIds.Save();
                }
            }

            return _sequence.Count;
        }

        /// <summary>
        /// Scans the short file in parallel for rows whose id is missing from the external-id store
        /// and indexes them in batches of 2000, without caching them. After each batch it syncs.
        /// The returned list holds the final partial batch, which has already been indexed.
        /// </summary>
        private List<FileRowPositionInfo> LoadFromDiskNotIndexedFileRowInfos()
        {
            int syncSize = 2000;
            var list = new List<FileRowPositionInfo>(syncSize);
            var sync = new object();
            bool isAny = _documentExternalIds.ContainsId(1);
            Parallel.ForEach(_fileDataBaseShort, row =>
            {
                try
                {
                    if (row == null)
                    {
                        return;
                    }

                    var id = row.id;
                    if (!_documentExternalIds.ContainsId(id))
                    {
                        lock (sync)
                        {
                            list.Add(row);
                        }
                    }

                    // A quick count outside the lock, checked again inside it, so only one thread
                    // takes a full batch.
                    if (list.Count > syncSize - 1)
                    {
                        List<FileRowPositionInfo> toRead = null;
                        lock (sync)
                        {
                            if (list.Count > syncSize - 1)
                            {
                                toRead = list.ToList();
                                list.Clear();
                            }
                        }

                        if (toRead.FastAny())
                        {
                            LoadShortDocuments(toRead, true, false);
                            SyncIndex();
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            });

            if (list.FastAny())
            {
                LoadShortDocuments(list, true, false);
                SyncIndex();
                _documentExternalIds.Save();
            }

            return list;
        }

        private void Log(string info, Exception ex)
        {
            _localLogger?.Error($"{info}.{ex}");
        }

        /// <summary>
        /// Each term gets a new row appended to the terms file. Terms already loaded in the
        /// container also get an update container, so the postings in memory stay current. Terms
        /// not yet loaded are left for LoadTerms, which reads every row of a term from disk.
        /// </summary>
        public void AddToIndex(List<IndexDocument> documents)
        {
            if (!documents.FastAny())
            {
                return;
            }

            var dic = GetTermDict(documents);
            var list = new List<FileRow>();
            var indexUpdateTerms = new List<TermDocumentContainer>();
            if (dic.FastAny())
            {
                foreach (var keyValuePair in dic)
                {
                    var termId = keyValuePair.Key;
                    if (_indexContainer.ContainsTerm(termId))
                    {
                        var indexUpdateTerm = new TermDocumentContainer(termId);
                        indexUpdateTerm.AddNoLock(keyValuePair.Value);
                        indexUpdateTerms.Add(indexUpdateTerm);
                    }

                    list.Add(new FileRow() { id = termId, bytes = TermDocumentContainer.SerializeBytes(termId, keyValuePair.Value) });
                }

                _fileDataBaseTerms.Write(list);
            }

            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);

            if (indexUpdateTerms.FastAny())
            {
                _indexContainer.AddTerms(indexUpdateTerms);
            }
        }

        /// <summary>
        /// Like AddToIndex, but serializes term rows in parallel and does not merge postings into
        /// terms already loaded in memory. Rows go through a ConcurrentBag, so their write order is
        /// not fixed.
        /// </summary>
        public void AddToIndexFast(List<IndexDocument> documents)
        {
            if (!documents.FastAny())
            {
                return;
            }

            var dic = GetTermDict(documents);
            var fileRows = new ConcurrentBag<FileRow>();
            if (dic.FastAny())
            {
                Parallel.ForEach(dic, (r) =>
                {
                    var termId = r.Key;
                    var row = new FileRow()
                    {
                        id = termId,
                        bytes = TermDocumentContainer.SerializeBytes(termId, r.Value)
                    };
                    fileRows.Add(row);
                });

                _fileDataBaseTerms.Write(fileRows.ToList());
            }

            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);
        }

        /// <summary>
        /// Indexes only when addToIndex is true; always caches the documents.
        /// </summary>
        private void Add(List<IndexDocument> temp, bool addToIndex)
        {
            if (addToIndex)
            {
                AddToIndex(temp);
            }

            AddDocuments(temp);
        }

        /// <summary>
        /// A document with the same id replaces the cached one; _count is updated under the same
        /// lock.
        /// </summary>
        private void AddDocuments(List<IndexDocument> temp)
        {
            lock (_lockDict)
            {
                foreach (var document in temp)
                {
                    _documents[document.Id] = document;
                }

                _count = _documents.Count;
            }
        }

        public void AddFilter(List<DocumentFilter> items)
        {
            // All filters are stored under the key "default".
            Filter.Save(items, "default");
        }

        /// <summary>
        /// Created on first use in the index folder, with a double-checked lock on _loadSync.
        /// </summary>
        internal DocumentFilterRepository Filter
        {
            get
            {
                if (_filter == null)
                {
                    lock (_loadSync)
                    {
                        if (_filter == null)
                        {
                            _filter = new DocumentFilterRepository(_folderName);
                        }
                    }
                }

                return _filter;
            }
        }

        private DocumentFilterRepository _filter;

        internal void SaveToMemory(IndexDocument document)
        {
            _memoryDocumentIndex.Save(document);
        }

        /// <summary>
        /// Memory results come first, then short documents from disk. When both Ids and ArrayIds
        /// are set, capacity comes from Ids, and GetShort also prefers Ids.
        /// </summary>
        public override List<IndexDocument> Get(DocumentRequest request)
        {
            int capacityArray = 0;
            if (request.ArrayIds != null)
            {
                capacityArray = request.ArrayIds.Length;
            }

            if (request.Ids != null)
            {
                capacityArray = request.Ids.Count;
            }

            List<IndexDocument> result = new List<IndexDocument>(capacityArray);
            result.AddRange(_memoryDocumentIndex.Get(request));
            result.AddRange(GetShort(request));
            return result;
        }

        /// <summary>
        /// Null or empty input gives an empty list. Each external id is looked up on its own and
        /// the ids found are concatenated; unknown ids are skipped.
        /// </summary>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            if (externalIds == null)
            {
                return new List<IndexDocument>(0);
            }

            var externalIdArray = externalIds.ToArray();

            if (!externalIdArray.Any())
            {
                return new List<IndexDocument>(0);
            }

            var listIds = new List<long>();
            foreach (string externalId in externalIdArray)
            {
                var list = _documentExternalIds.Find(new List<string>() { externalId });
                if (list.FastAny())
                {
                    listIds.AddRange(list);
                }
            }

            return Get(new DocumentRequest {Ids = listIds});
        }

        /// <summary>
        /// Does nothing before ReadyForWrite. Only terms not already in the container are read.
        /// Because each sync appends a new row for a term, several rows can share a term id, and
        /// their documents are merged into one container.
        /// </summary>
        public void LoadTerms(List<long> termIds)
        {
            if (IndexState < IndexState.ReadyForWrite)
            {
                return;
            }

            var idsList = new List<long>(termIds.Count);
            var infos = new List<FileRowPositionInfo>();
            foreach (long termId in termIds)
            {
                if (!_indexContainer.ContainsTerm(termId))
                {
                    idsList.Add(termId);
                }
            }

            if (idsList.FastAny())
            {
                _fileDataBaseTerms.Read(idsList, (rows) =>
                {
                    var dict = new Dictionary<long, TermDocumentContainer>();
                    foreach (var row in rows)
                    {
                        // Checked again per row, since another caller may have loaded the term
                        // while the file was being read.
                        if (!_indexContainer.ContainsTerm(row.id))
                        {
                            var term = TermDocumentContainer.DeserializeBytes(row.bytes);
                            if (term != null)
                            {
                                var termId = term.TermId;
                                if (!dict.ContainsKey(termId))
                                {
                                    dict.Add(termId, term);
                                }
                                else
                                {
                                    dict[termId].AddNoLock(term.Documents);
                                }
                            }
                        }
                    }

                    _indexContainer.AddTerms(dict.Values.ToList());
                });
            }
        }

        /// <summary>
        /// Tests key presence in the terms file only, without loading any postings.
        /// </summary>
        public List<long> GetExistsTermIds(List<long> termIds)
        {
            var idsList = new List<long>(termIds.Count);
            foreach (long termId in termIds)
            {
                if (_fileDataBaseTerms.ContainsKey(termId))
                {
                    idsList.Add(termId);
                }
            }

            return idsList;
        }

        /// <summary>
        /// Makes two passes under _lockDict. The first collects file positions of ids that are not
        /// deleted, not cached and present in the short file. These load into the cache outside the
        /// lock. The second returns cached documents in request order, skipping deleted ids; for
        /// ids [5, 7] with 7 deleted, only 5 comes back.
        /// </summary>
        private List<IndexDocument> GetShort(DocumentRequest request)
        {
            IEnumerable<long> ids = null;
            int capacityArray = 0;
            if (request.Ids != null)
            {
                capacityArray = request.Ids.Count;
                ids = request.Ids;
            } else if (request.ArrayIds != null)
            {
                ids = request.ArrayIds;
                capacityArray = request.ArrayIds.Length;
            }

            if (capacityArray == 0 || ids == null)
            {
                return new List<IndexDocument>(0);
            }

            var idsList = new List<IndexDocument>(capacityArray);

            var infos = new List<FileRowPositionInfo>(capacityArray);
            lock (_lockDict)
            {
                foreach (long id in ids)
                {
                    if (!_fileDataBaseDeleted.ContainsKey(id) && !_documents.ContainsKey(id))
                    {
                        if (_fileDataBaseShort.ContainsKey(id))
                        {
                            infos.Add(_fileDataBaseShort[id]);
                        }
                    }
                }
            }

            LoadShortDocuments(infos, false, true);
            lock (_lockDict)
            {
                foreach (long id in ids)
                {
                    if (!_fileDataBaseDeleted.ContainsKey(id) && _documents.ContainsKey(id))
                    {
                        idsList.Add(_documents[id]);
                    }
                }
            }

            return idsList;
        }

        /// <summary>
        /// With addToStore true the mapped documents are cached, and indexed too when addToIndex is
        /// true. With false they only pass through AddToIndexFast and are not cached.
        /// </summary>
        private void LoadShortDocuments(List<FileRowPositionInfo> rows, bool addToIndex, bool addToStore = true)
        {
            if (rows.Count > 0)
            {
                _fileDataBaseShort.Read(rows, (list) =>
                {
                    var documents = MapShort(list);
                    if (addToStore)
                    {
                        Add(documents, addToIndex);
                    }
                    else
                    {
                        AddToIndexFast(documents);
                    }
                });
            }
        }

        public IIndexTermDocumentContainer GetIndex()
        {
            // LoadIndexMetaInfo can replace this container, so callers should not keep an instance
            // from before loading.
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

        public long GetCount()
        {
            return _count;
        }

        public void Dispose()
        {
            Close(true);
        }

        /// <summary>
        /// Clears only memory state, the container and the cache; files on disk are untouched.
        /// </summary>
        public void Clear()
        {
            lock (_lockDict)
            {
                _indexContainer?.Close();
                _documents = [];
                _count = 0;
            }
        }

        public long SizeOf()
        {
            return -1;
        }

        public override IndexDocument Get(long id)
        {
            // Uses ArrayIds, so the lookup also goes through the memory index and GetShort.
            return Get(new DocumentRequest() { ArrayIds = [id] }).FirstOrDefault();
        }

        public override string ToString()
        {
            return _name ?? "";
        }

        public void CopyTo(IDocumentIndex documentIndex)
        {
        }

        public void Stream(Stream stream, string type)
        {
        }

        /// <summary>
        /// Writes a 48-byte header of six longs, then three sections in order: terms, short row
        /// info and short data. Each header pair is an offset from the body start and a length. For
        /// sections of 100, 40 and 500 bytes the header reads 0,100, 100,40, 140,500. The longs use
        /// the machine's byte order.
        /// </summary>
        public void Export(Stream stream)
        {
            var streamTerms = new MemoryStream();
            TermRepository.Export(streamTerms);
            var bufferInfo = new List<byte>();
            long skip = 0;
            bufferInfo.AddRange(BitConverter.GetBytes(skip));
            bufferInfo.AddRange(BitConverter.GetBytes(streamTerms.Length));
            skip += streamTerms.Length;
            streamTerms.Position = 0;

            var streamShortData = new MemoryStream();
            var streamShortDataInfo = new MemoryStream();
            var rowsShort = new List<FileRow>();
            int skipLocalt = 0;
            int takeLocal = 200;
            // Pending unsynced documents are written first, then stored documents in pages of 200,
            // as in the other Export.
            FileBaseHelper.ExportDocument(_newDocuments.ToList(), streamShortData, streamShortDataInfo);
            var rowsLocalt = _fileDataBaseShort.Values.Skip(skipLocalt).Take(takeLocal).ToList();
            while (rowsLocalt.FastAny())
            {
                _fileDataBaseShort.Read(rowsLocalt, (list) =>
                {
                    var documents = MapShort(list);
                    FileBaseHelper.ExportDocument(documents, streamShortData, streamShortDataInfo);
                    skipLocalt += takeLocal;
                    rowsLocalt = _fileDataBaseShort.Values.Skip(skipLocalt).Take(takeLocal).ToList();
                });
            }

            bufferInfo.AddRange(BitConverter.GetBytes(skip));
            bufferInfo.AddRange(BitConverter.GetBytes(streamShortDataInfo.Length));
            skip += streamShortDataInfo.Length;
            streamShortDataInfo.Position = 0;

            bufferInfo.AddRange(BitConverter.GetBytes(skip));
            bufferInfo.AddRange(BitConverter.GetBytes(streamShortData.Length));
            skip += streamShortData.Length;
            streamShortData.Position = 0;

            //Header
            stream.Write(bufferInfo.ToArray(), 0, bufferInfo.Count);
            //Body
            streamTerms.CopyTo(stream);
            streamShortDataInfo.CopyTo(stream);
            streamShortData.CopyTo(stream);

            stream.Flush();
        }

        /// <summary>
        /// Reads the 48-byte header and uses only the three lengths at positions 1, 3 and 5,
        /// reading the sections back to back. Terms go into TermRepository. Rows are read 500 row
        /// infos at a time, and each chunk is staged and saved to temp with its ids kept. A forced
        /// sync follows.
        /// </summary>
        public void Import(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            var bufferInfo = new byte[48];
            stream.Read(bufferInfo, 0, bufferInfo.Length);

            long[] info = UnsafeMappingHelper.MapLong(bufferInfo);
            var buffer = new byte[info[1]];
            stream.Read(buffer, 0, buffer.Length);
            var streamTerms = new MemoryStream(buffer);
            TermRepository.Import(streamTerms);

            buffer = new byte[info[3]];
            stream.Read(buffer, 0, buffer.Length);
            var streamShortDataRowInfo = new MemoryStream(buffer);

            buffer = new byte[info[5]];
            stream.Read(buffer, 0, buffer.Length);
            var streamShortData = new MemoryStream(buffer);
            var documents = new List<IndexDocument>();
            var maxId = 0L;
            FileBaseHelper.ReadLinesMemory(streamShortDataRowInfo, (FileRowInfo[] rowInfos, ILocalLogger l) =>
            {
                documents.Clear();
                // Null row infos are dropped before reading the data they point to.
                var fileRows = rowInfos.Where(x=>x!=null).ToList();
                var list = FileBaseHelper.ReadMemoryRows(streamShortData, fileRows);
                documents.AddRange(list.Map());
                _batch.AddRange(documents);
                SaveToTemp(increment: false);
                foreach (var d in documents)
                {
                    if (maxId < d.Id)
                    {
                        maxId = d.Id;
                    }
                }

            }, 500);
            // The sequence moves up to the highest imported id when that is higher, so later saves
            // continue after it. For example, importing ids 1 to 750 makes the next new document
            // follow 750.
            if (maxId > _sequence.Count)
            {
                _sequence.SetCount(maxId);
            }
            SyncIndex(force:true);
            // Sets the count to the highest imported id, not to the number of cached documents.
            _count = maxId;
        }

        /// <summary>
        /// Forces a sync of pending documents, which only happens while the state is Ready.
        /// </summary>
        public void Flush()
        {
            SyncIndex(force:true);
        }
    }
}
