/*
 * Maintains a disk-backed search index for one source file, storing everything in a sibling folder
 * named after the file plus "_Index". Rows read from the file get their terms extracted and
 * sequential ids assigned. They are written to several file databases: row headers, short
 * serialized documents, term-to-document postings and deleted ids. New documents are queued and
 * later folded into the in-memory term container and the postings database by a repeater that
 * calls SyncIndex every 60 seconds once the state is Ready. Loading starts lazily from IsReady: it
 * loads all database headers in parallel, then replays short documents not yet known to the
 * external-id repository to rebuild postings. Lookups check the deleted set first, then the
 * in-memory document cache, then the short-document database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Repositories;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Repositories.Interfaces;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes
{
    public sealed class FileDocumentIndex : DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable
    {
        /// <summary>
        /// Index folder next to the source file; every file database and Meta.info live here, and
        /// Drop deletes it as a whole.
        /// </summary>
        private readonly string _folderName;
        private readonly string _fileName;
        private readonly string _name;
        /// <summary>
        /// Path of Meta.info, which holds the sequence count as text; its existence is what
        /// IsIndexed reports.
        /// </summary>
        private readonly string _fileNameInfo;
        private readonly ILocalLogger? _localLogger;
        private readonly IFileRowReader _fileRowReader;
        /// <summary>
        /// Set only at the end of a successful Load and cleared by Close; Close does nothing while
        /// it is false.
        /// </summary>
        private bool _isInit = false;
        /// <summary>
        /// Set together with _isInit after loading; Load returns at once if either flag is already
        /// true.
        /// </summary>
        private bool _isReady = false;

        /// <summary>
        /// Source of internal document ids: SaveLocal takes each new id from Increment, and
        /// LoadTmp3 overwrites the count with the value read from Meta.info.
        /// </summary>
        private Sequence _sequence = new Sequence(-1);
        /// <summary>
        /// Serializes SaveLocal's file writes against Close, so databases are not closed in the
        /// middle of a batch write.
        /// </summary>
        private readonly object _lockFile = new object();

        /// <summary>
        /// Блокировщик для Load
        /// </summary>
        private readonly object _lockLoadFile = new object();

        /// <summary>
        /// Заполнение документов
        /// </summary>
        private readonly object _lockDict = new object();

        /// <summary>
        /// Заполнение INDEX
        /// </summary>
        private readonly object _lockIndex = new object();

        /// <summary>
        /// Mirrors _documents.Count after each AddDocuments and is reset by Clear, so it counts
        /// cached documents rather than all indexed ones.
        /// </summary>
        private int _count;
        /// <summary>
        /// Cache of short documents keyed by internal id; GetShort returns results only from here,
        /// after loading any missing ones.
        /// </summary>
        private Dictionary<long, IndexDocument> _documents = new Dictionary<long, IndexDocument>();
        /// <summary>
        /// Queue filled by SaveLocal under _lockIndex and drained by SyncIndex, which swaps out its
        /// contents under the same lock.
        /// </summary>
        private List<IndexDocument> _newDocuments = new List<IndexDocument>();
        private readonly HeaderFileDataBase _fileDataBaseDocuments;
        private readonly IFileDataBaseV2 _fileDataBaseShort;
        private readonly IFileDataBaseV4 _fileDataBaseTerms;
        private readonly FileDataBaseDeleted _fileDataBaseDeleted;
        private readonly object _lockFileRepository = new object();
        /// <summary>
        /// True once the getter has built its own FileTermRepository; Close then nulls the
        /// repository so the next access builds a fresh one.
        /// </summary>
        private bool _useLocalTermRepository;

        public string FileName => _fileName;

        /// <summary>
        /// Double-checked creation: the lock is only taken while the repository is null, so a
        /// repository passed to the constructor is never replaced and the flag stays false.
        /// </summary>
        public override ITermRepository TermRepository
        {
            get
            {
                if (_termRepository is null)
                {
                    lock (_lockFileRepository)
                    {
                        if (_termRepository is null)
                        {
                            _termRepository = new FileTermRepository(_folderName);
                        }

                        _useLocalTermRepository = true;
                    }
                }

                return _termRepository;
            }
        }

        /// <summary>
        /// Passes a null term repository and logger, so the first TermRepository access creates a
        /// file-based repository in the index folder.
        /// </summary>
        public FileDocumentIndex(string fileName, IFileRowReader fileRowReader, IMorphology morphology) : this(fileName, morphology,
            null, new IndexWordSelector(), null, fileRowReader)
        {
        }

        /// <summary>
        /// Файловый индекс
        /// </summary>
        /// <param name="fileName">Полный путь к файлу, который считается родительсикм для индекса</param>
        /// <param name="fileRowReader">Как читать файл, чтобы он превратился в IDocument</param>
        /// <param name="morphology">Морфология</param>
        public FileDocumentIndex(string fileName, IMorphology morphology, ITermRepository termRepository, IWordSelector wordSelector,
            ILocalLogger localLogger, IFileRowReader fileRowReader) : base(termRepository, morphology, wordSelector)
        {
            _fileName = fileName;
            var file = new FileInfo(fileName);
            // The index is always tied to an existing file; a missing file fails construction
            // before any folder is created.
            if (!file.Exists)
            {
                throw new InvalidOperationException("File not exists: " + fileName);
            }

            _indexSearcher = new IndexSearcher(this, Morphology, localLogger);
            // For example, a source file data/books.csv gives the folder data/books.csv_Index, and
            // the next line gives the name "books".
            _folderName = Path.Combine(file.Directory?.FullName, file.Name + "_Index");
            _name = file.Name.Substring(0, file.Name.Length - file.Extension.Length);
            _localLogger = localLogger;
            _fileRowReader = fileRowReader;
            if (!Directory.Exists(_folderName))
            {
                Directory.CreateDirectory(_folderName);
            }

            _fileNameInfo = Path.Combine(_folderName, "Meta.info");
            _fileDataBaseDocuments = new HeaderFileDataBase(_fileName, _folderName, _name);
            _fileDataBaseShort = new FileDataBaseIncremental(_folderName, "ShortDocuments", localLogger);
            _fileDataBaseDeleted = new FileDataBaseDeleted(_folderName, "Deleted", localLogger);
            _fileDataBaseTerms = new FileDb4IncrementalBytes(_folderName, "Terms", localLogger);

            _documentExternalIds = new DiskDocumentExternalIdsRepository(_folderName);
            // Starts with room for 100; LoadTmp3 may replace it with a larger container sized from
            // the stored sequence count.
            _indexContainer = new IndexTermDocumentContainer(100);
            // The repeaters run from construction on, but SyncIndex exits immediately until the
            // state is Ready, so early ticks do no work.
            _repeater.Start(_ =>
            {
                SyncIndex();
            });
            _repeaterHalf.Start(t =>
            {
                SyncToDiskIndex();
            });
        }

        /// <summary>
        /// Configured to run first with no delay and then every 60 seconds; _repeaterHalf below
        /// runs every 4 minutes.
        /// </summary>
        private readonly DisallowConcurrentModeRepeater _repeater = new DisallowConcurrentModeRepeater(TimeSpan.Zero, TimeSpan.FromSeconds(60));
        private readonly DisallowConcurrentModeRepeater _repeaterHalf = new DisallowConcurrentModeRepeater(TimeSpan.Zero, TimeSpan.FromMinutes(4));
        
        /// <summary>
        /// Streams the source file through the row reader, with SaveLocal as the callback that
        /// receives each batch of parsed rows.
        /// </summary>
        public void Start()
        {
            _fileRowReader.Read(_fileName, SaveLocal);
        }

        /// <summary>
        /// True once Meta.info exists, which SaveLocal and LoadTmp3 both write.
        /// </summary>
        public bool IsIndexed => File.Exists(_fileNameInfo);

        /// <summary>
        /// Reading this property has a side effect: while the state is not past
        /// FillDocumentDictionary and loading has not finished, each read starts a background Load
        /// and returns the current, usually false, value; concurrent loads are serialized by
        /// _lockLoadFile.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (IndexState > IndexState.FillDocumentDictionary)
                {
                    return _isReady && TermRepository.IsReady();
                }

                if (!_isReady)
                {
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            Load();
                        }
                        catch (Exception ex)
                        {
                            // The error state and message are recorded for GetIndexInfo; the
                            // rethrow only faults the background task.
                            IndexState = IndexState.Error;
                            ErrorMessage = ex.ToString();
                            throw;
                        }
                    });
                }

                return _isReady && TermRepository.IsReady();
            }
        }

        private readonly object _loadSync = new object();

        /// <summary>
        /// The unlocked pre-check skips the lock on idle ticks, and the check is repeated under the
        /// lock. Calls made during loading, for example from LoadTmp3, return here because the
        /// state is not yet Ready.
        /// </summary>
        private void SyncIndex()
        {
            if (IndexState != IndexState.Ready || !_newDocuments.Any())
            {
                return;
            }

            List<IndexDocument>? temp = null;
            lock (_lockIndex)
            {
                if (IndexState == IndexState.Ready && _newDocuments.Any())
                {
                    // Copying and clearing under the lock lets SaveLocal keep enqueuing while
                    // AddToIndex runs outside the lock on the snapshot.
                    temp = _newDocuments.ToList();
                    _newDocuments.Clear();
                }
            }

            if (temp.FastAny())
            {
                AddToIndex(temp!);
            }
        }

        private void SyncToDiskIndex()
        {
            if (IndexState == IndexState.Ready)
            {
                var changed = _indexContainer.WasChanged;
            }
        }

        /// <summary>
        /// Drains the queue that SaveLocal filled into the in-memory index and the postings
        /// database.
        /// </summary>
        public void Save(IndexDocument[] items)
        {
            SyncIndex();
        }

        public void Save(List<IndexDocument> items)
        {
            Save(items.ToArray());
        }

        /// <summary>
        /// Resolves external ids through Get, which already skips ids on the deleted list, marks
        /// each document Deleted and drops it from the cache. It then persists the internal ids,
        /// which every lookup path checks first.
        /// </summary>
        public void Delete(IEnumerable<string> externalIds)
        {
            var enumerable =  Get(externalIds);
            lock (_lockDict)
            {
                foreach (var item in enumerable)
                {
                    item._documentType = DocumentType.Deleted;
                    if (_documents.ContainsKey(item.Id))
                    {
                        _documents.Remove(item.Id);
                    }
                }
            }

            var ids = enumerable.Select(x => x.Id).ToList();
            _fileDataBaseDeleted.Write(ids);
        }

        /// <summary>
        /// Удаляет весь индекс, файловую базу. Освобождает ресурсы
        /// </summary>
        public void Drop()
        {
            // Waits for the term database to finish closing before its files are deleted from the
            // folder.
            Close(true);
            lock (_lockIndex)
            {
                FileIoHelper.Delete(_folderName);

                IndexState = IndexState.Delete;

                // Repeaters are stopped so no SyncIndex tick runs against the removed folder.
                _repeater.Dispose();
                _repeaterHalf.Dispose();
            }
        }

        /// <summary>
        /// Освобождает время и ресурсы. Сохраняет индекс.
        /// </summary>
        public void Close()
        {
            Close(false);
        }
        
        public void Close(bool wait)
        {
            // Closing is skipped while rows are being replayed from disk or before loading has
            // finished, so the databases are not closed mid-load.
            if (IndexState == IndexState.ReadRowsDisk || !_isInit)
            {
                return;
            }

            lock (_lockFile)
            {
                Clear();
                SyncIndex();
                // Closing the term database runs in the background and is only awaited when wait
                // is true, as Drop and Dispose request.
                var taskCloseTerms = Task.Factory.StartNew(()=>
                    {
                        _fileDataBaseTerms.Close(false);
                    });
                _fileDataBaseDocuments.Close();
                _isInit = false;
                _isReady = false;
                IndexState = IndexState.Close;
                _indexContainer.Close();
                if (_useLocalTermRepository)
                {
                    _termRepository = null;
                }

                if (wait)
                {
                    taskCloseTerms.Wait();    
                }
            }
        }

        public void Reindex()
        {
            // Reindexing the term database is allowed only after a full load has finished.
            if (IndexState != IndexState.Ready || !_isReady)
            {
                return;
            }

            _fileDataBaseTerms.Reindex();
        }

        /// <summary>
        /// Pages through the header row infos 200 at a time, reads and maps the full rows, and
        /// skips documents whose external id the target already has. For example, 450 rows give
        /// pages of 200, 200 and 50; the next empty page ends the loop.
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            var skip = 0;
            var take = 200;
            var list = _fileDataBaseDocuments._rowInfos.Values.Skip(skip)
                .Take(take)
                .ToList();
            while (list.FastAny())
            {
                var readData = _fileDataBaseDocuments.Read(list);
                var maps = Map(readData);
                var exists = documentIndex.Exists(maps.Select(x=>x.ExternalId)).Distinct().ToDictionary(s=>s,s=>s);
                var save = maps.Where(x=>!exists.ContainsKey(x.ExternalId));
                documentIndex.Save(save.ToArray());
                skip += take;
                list = _fileDataBaseDocuments._rowInfos.Values.Skip(skip)
                    .Take(take)
                    .ToList();
            }
        }

        /// <summary>
        /// Term and size counters report 0 unless the state is Ready, so a loading index does not
        /// touch containers that are still being filled.
        /// </summary>
        public IndexRepositoryInfo GetIndexInfo()
        {
            var isReady = IndexState == IndexState.Ready;
            var termRepositoryInfo = new TermRepositoryInfo(){IsReady = TermRepository.IsReady()};
            return new IndexRepositoryInfo
            {
                Name = _name,
                TermRepositoryInfo = termRepositoryInfo,
                InMemoryTermCount = isReady ? _indexContainer.InMemoryTermCount : 0,
                TermCount = isReady ? _fileDataBaseTerms.Count : 0,
                IndexSize = isReady ? _sequence.Count : 0,
                LoadDocumentCount = GetCount(),
                UniqueCount = _documentExternalIds.Count,
                Total = Sequence(),
                State = IndexState,
                ErrorMessage = ErrorMessage
            };
        }

        /// <summary>
        /// Each call handles one batch from the row reader; an empty batch writes nothing.
        /// </summary>
        private void SaveLocal(List<FileRowInfoContainer> container)
        {
            var items = container.ToArray();
            if (!items.Any())
            {
                return;
            }

            var insertedRowsShort = new List<FileRow>(items.Length);
            var newDoc = new List<IndexDocument>(items.Length);
            using (var timing = new TimingLog(_localLogger, "Indexed"))
            {
                object sync = new object();
                var encoding = Encoding.UTF8;
                // Runs in parallel per document: it extracts terms for every field and takes the
                // next sequence id. It writes that id into the row info as well, so the header row
                // and the short row share one key; the shared lists are guarded by the local sync
                // object.
                Parallel.ForEach(items, cont =>
                {
                    var doc = cont.Document;
                    foreach (var field in doc._fields)
                    {
                        field._terms = GetTerms(field);
                    }

                    doc._id = _sequence.Increment();
                    cont.RowInfo.id = doc.Id;
                    
                    var strShort = doc.SerializeShortBytes();
                    lock (sync)
                    {
                        newDoc.Add(doc);
                        insertedRowsShort.Add(new FileRow { id = doc.Id, bytes = encoding.GetBytes(strShort) });
                    }
                } );
            }
            
            // Terms are saved once, after every document in the batch has had its terms extracted.
            TermRepository.Save();

            if (insertedRowsShort.FastAny())
            {
                var rowInfos = container.Select(x => x.RowInfo).ToList();
                    using (var timingLog = new TimingLog(_localLogger, "Write"))
                    {
                        if (insertedRowsShort.Count > 0)
                        {
                            lock (_lockFile)
                            {
                                // Meta.info is written before the rows, so it already holds the
                                // count including this batch; LoadTmp3 later reads it as the
                                // maximum id.
                                SaveIndexInfo();
                                // Внесение документов
                                var tHeaders = Task.Factory.StartNew(() => 
                                {
                                    _fileDataBaseDocuments.Write(rowInfos);
                                });
                                
                                var tDocuments = Task.Factory.StartNew(() =>
                                {
                                    _fileDataBaseShort.Write(insertedRowsShort);
                                });

                                Task.WaitAll(tHeaders, tDocuments);
                                
                            }
                        }


                    }
                    
                    // Enqueuing happens on a background task under _lockIndex; the documents reach
                    // the term index only on the next SyncIndex run.
                    Task.Factory.StartNew(() =>
                    {
                        using (var timingAdd = new TimingLog(_localLogger, "Add new"))
                        {

                            lock (_lockIndex)
                            {
                                _newDocuments.AddRange(newDoc);
                            }
                        }
                    });
                   
            }
        }

        /// <summary>
        /// Stores the sequence count as plain decimal text in UTF-8.
        /// </summary>
        private void SaveIndexInfo()
        {
            File.WriteAllText(_fileNameInfo, _sequence.Count.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Builds ids 0 to top-1, for example [0, 1, 2] for top 3, and resolves them through the
        /// short-document path, so deleted or unknown ids are left out.
        /// </summary>
        public IEnumerable<IndexDocument> Get(int top)
        {
            var arr = new long[top];
            for (int i = 0; i < top; i++)
            {
                arr[i] = i;
            }
            return Get(new DocumentRequest
            {
                ArrayIds =  arr
            });
        }

        public override IEnumerable<IndexDocument> Get(List<long> ids)
        {
            return Get(new DocumentRequest {Ids = ids});
        }


        /// <summary>
        /// Both the state checks and the lock guard against parallel loads that IsReady may start.
        /// On an error from LoadTmp3 it returns with _isReady still false, so IsReady keeps
        /// reporting false.
        /// </summary>
        private void Load()
        {
            if (_isInit || _isReady)
            {
                return;
            }

            const bool onlyShort = false;
            if (IndexState >= IndexState.FillDocumentDictionary)
            {
                return; // если состояние чем фильтр + словарь загружен, то выходит
            }

            lock (_lockLoadFile)
            {
                if (IndexState >= IndexState.FillDocumentDictionary)
                {
                    return; // если состояние чем фильтр + словарь загружен, то выходит
                }

                IndexState = IndexState.StartMapFromDisk;
                var sw = Stopwatch.StartNew();
                LoadTmp3();
                if (IndexState == IndexState.Error)
                {
                    return;
                }

                sw.Stop();
                _localLogger?.Info($"{_name}.Elaspsed:{sw.Elapsed};Size:{_sequence.Count}");
            }

            // Because onlyShort is a constant false, SyncToDiskIndex always runs after a
            // successful load.
            IndexState = IndexState.MapFromDisk;
            _isReady = true;
            IndexState = IndexState.Ready;

            if (!onlyShort)
            {
                SyncToDiskIndex();
            }

            _isInit = true;
        }

        /// <summary>
        /// Parses stored short rows and, if any parse, adds them to the cache and optionally to the
        /// term index.
        /// </summary>
        private void MapFromDiskShort(List<FileRow> list, bool addToIndex = true)
        {
            var temp = MapShort(list);
            if (temp.Any())
            {
                Add(temp, addToIndex);
            }
        }

        private void MapFromDisk(List<FileRow> list, bool addToIndex = true)
        {
            var temp = Map(list);
            if (temp.Any())
            {
                Add(temp, addToIndex);
            }
        }

        /// <summary>
        /// Decodes rows in parallel and skips empty strings. A parsed id of 0 is replaced by the
        /// row's id. A row that fails to parse becomes an empty placeholder document carrying the
        /// row id, so callers still see it. The result is sorted by id because parallel completion
        /// order is arbitrary.
        /// </summary>
        private List<IndexDocument> MapShort(List<FileRow> list)
        {
            var temp = new List<IndexDocument>(list.Count);
            Parallel.ForEach(list, row =>
            {
                {
                    try
                    {
                        var str = Encoding.UTF8.GetString(row.bytes);
                        if (string.IsNullOrEmpty(str))
                        {
                            return;
                        }
                       
                        var doc = str.MapFromShort();
                        if (doc._id == 0)
                        {
                            doc._id = row.id;
                        }

                        lock (temp)
                        {
                            temp.Add(doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Cannot load short row:{row.id}, {_name}", ex);
                        lock (temp)
                        {
                            temp.Add(new IndexDocument(string.Empty, row.id));
                        }
                    }
                }
            });

            return temp.OrderBy(x => x._id).ToList();
        }

        /// <summary>
        /// Same scheme as MapShort but uses the full-form parser and keeps the id found in the
        /// content.
        /// </summary>
        private List<IndexDocument> Map(List<FileRow> list)
        {
            var temp = new List<IndexDocument>(list.Count);
            Parallel.ForEach(list, row =>
            {
                {
                    try
                    {
                        var str = Encoding.UTF8.GetString(row.bytes);
                        if (string.IsNullOrEmpty(str))
                        {
                            return;
                        }
                        var doc = str.Map(true);
                        lock (temp)
                        {
                            temp.Add(doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Cannot load row:{row.id}, {_name}", ex);
                        lock (temp)
                        {
                            temp.Add(new IndexDocument(string.Empty, row.id));
                        }
                    }
                }
            });

            return temp.OrderBy(x => x._id).ToList();
        }

        /// <summary>
        /// Array-returning variant of Map with the same decoding and ordering.
        /// </summary>
        private IndexDocument[] MapArray(List<FileRow> list)
        {
            var temp = new List<IndexDocument>(list.Count);
            Parallel.ForEach(list, row =>
            {
                {
                    try
                    {
                        var str = Encoding.UTF8.GetString(row.bytes);
                        if (string.IsNullOrEmpty(str))
                        {
                            return;
                        }
                        var doc = str.Map(true);
                        lock (temp)
                        {
                            temp.Add(doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Cannot load row:{row.id}, {_name}", ex);
                        temp.Add(new IndexDocument(string.Empty, row.id));
                    }
                }
            });

            return temp.OrderBy(x => x._id).ToArray();
        }

        /// <summary>
        /// maxId comes from Meta.info and stays 0 when the file is missing or its text is not an
        /// integer, since TryParse yields 0 on failure.
        /// </summary>
        private void LoadTmp3()
        {
            var maxId = 0;
            if (File.Exists(_fileNameInfo))
            {
                var content = File.ReadAllText(_fileNameInfo, Encoding.UTF8);
                int.TryParse(content, out maxId);
            }

            if (IndexState >= IndexState.L1ImportRows) // если состояние чем фильтр + словарь загружен, то выходит
            {
                return;
            }

            IndexState = IndexState.LoadIndex;

            // Header loads for all databases, the external-id load and the deleted-id load run in
            // parallel; later steps need all of them, hence the WaitAll below.
            var taskHeader2 = Task.Factory.StartNew(() => { _fileDataBaseDocuments.ReadHeaders(maxId); });

            var taskShort = Task.Factory.StartNew(() =>
            {
                using var timing = new TimingLog(_localLogger, "End read headers of short documents:" + _name);
                _fileDataBaseShort.ReadHeaders(maxId);
            });

            var tDictExternalId = Task.Factory.StartNew(() =>
            {
                _documentExternalIds.Load();
                _indexContainer.Set(_count);
            });

            var tDeleted = Task.Factory.StartNew(() => { _fileDataBaseDeleted.LoadHeaders(300); });

            var taskIndex = Task.Factory.StartNew(() =>
            {
                using var timing = new TimingLog(_localLogger, "Load index");
                _fileDataBaseTerms.LoadHeaders(maxId + 10000);
            });
            // The sequence is reset to the stored count and rewritten to Meta.info, so new
            // documents continue numbering after the existing ones.
            _sequence.SetCount(maxId);
            SaveIndexInfo();
            var tasks = new Task[] {taskHeader2, taskShort, tDictExternalId, taskIndex, tDeleted};
            Task.WaitAll(tasks);
            var havError = false;
            // Every faulted task is logged and its exception appended to ErrorMessage; any fault
            // sets Error, and Load then leaves the index not ready.
            foreach (var task in tasks)
            {
                if (task.IsFaulted)
                {
                    _localLogger?.Error($"{task.Exception}");
                    IndexState = IndexState.Error;
                    ErrorMessage = ErrorMessage + task.Exception + Environment.NewLine;
                    havError = true;
                    using (task)
                    {
                    }
                }
            }

            if (havError)
            {
                return;
            }

            // An empty container is replaced by one sized from the stored count, for example 5100
            // for a maxId of 5000; small indexes keep the default.
            if (_indexContainer.Count == 0 && maxId > 100)
            {
                _indexContainer = new IndexTermDocumentContainer(maxId + 100);
            }

            _documents = new Dictionary<long, IndexDocument>(2000); // она не потребуется, если работает TermRepository
            IndexState = IndexState.ReadRowsDisk;

            var listLoad = new List<FileRowPositionInfo>(2000);
            var locker = new object();
            using (var timing = new TimingLog(_localLogger, "ReadRowsDisk"))
            {
                // Collects short rows whose id is missing from the external-id repository and
                // flushes them in batches of 2000. Each batch goes through LoadShortDocuments with
                // addToStore false, which writes postings and registers external ids without
                // filling the cache, so the next load skips these rows.
                Parallel.ForEach(_fileDataBaseShort.Values, row =>
                {
                    if (!_documentExternalIds.ContainsId(row.id))
                    {
                        lock (locker)
                        {
                            listLoad.Add(row);
                        }
                    }

                    if (listLoad.Count > 1999)
                    {
                        List<FileRowPositionInfo>? load = null;
                        lock (locker)
                        {
                            // The count is checked again under the lock, so only one thread takes
                            // a full batch and swaps in a new list.
                            if (listLoad.Count > 1999)
                            {
                                load = listLoad.ToList();
                                listLoad = new List<FileRowPositionInfo>(2000);
                            }
                        }

                        if (load.FastAny())
                        {
                            LoadShortDocuments(load!, true, false);
                            SyncIndex();
                        }
                    }
                });
                // Flushes the final partial batch; the external-id repository is saved after it.
                if (listLoad.FastAny())
                {
                    LoadShortDocuments(listLoad, true, false);
                    SyncIndex();
                    _documentExternalIds.Save();
                }
            }

            // Load moves the state on from here to Ready.
            IndexState = IndexState.ReadyForWrite;
        }

        private void Log(string info, Exception ex)
        {
            if (_localLogger != null)
            {
                _localLogger?.Error(info + "." + ex);
            }
        }

        /// <summary>
        /// Inverts document-to-terms into term-to-document ids. For example, doc 5 with terms 10
        /// and 11 plus doc 6 with term 10 give {10: [5, 6], 11: [5]}. A document holding a term in
        /// two fields is listed twice for that term.
        /// </summary>
        private static Dictionary<long, List<long>> GetTermDict(List<IndexDocument> documents)
        {
            var dictTerm = new Dictionary<long, List<long>>();
            foreach (var doc in documents)
            {
                foreach (var field in doc._fields)
                {
                    foreach (var kvpTerm in field.Items)
                    {
                        var ext = doc.Id;
                        var termId = kvpTerm.Key;
                        if (!dictTerm.ContainsKey(termId))
                        {
                            var newList = new List<long>();
                            dictTerm.Add(termId, newList);
                            newList.Add(ext);
                        }
                        else
                        {
                            dictTerm[termId].Add(ext);
                        }
                    }
                }
            }

            return dictTerm;
        }

        /// <summary>
        /// Writes one postings row per term to the term database. For terms already resident in the
        /// container, it also builds containers to merge, so memory matches disk. Non-resident
        /// terms stay on disk until LoadTerms brings them in.
        /// </summary>
        public void AddToIndex(List<IndexDocument> documents)
        {
            if (!documents.FastAny())
            {
                return;
            }

            var dictTerm = GetTermDict(documents);
            var fileRows = new List<FileRow>();
            var listLoad = new List<TermDocumentContainer>();
            if (dictTerm.FastAny())
            {
                foreach (var kvp in dictTerm)
                {
                    var termId = kvp.Key;
                    if (_indexContainer.ContainsTerm(termId))
                    {
                        var termDocumentContainer = new TermDocumentContainer(termId);
                        termDocumentContainer.AddNoLock(kvp.Value);
                        listLoad.Add(termDocumentContainer);
                    }

                    fileRows.Add(new FileRow
                    {
                        id = termId,
                        bytes = TermDocumentContainer.SerializeBytes(termId, kvp.Value)
                    });
                }

                _fileDataBaseTerms.Write(fileRows);
            }

            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);

            if (listLoad.FastAny())
            {
                _indexContainer.AddTerms(listLoad);
            }
        }

        /// <summary>
        /// Like AddToIndex, but serializes postings in parallel and does not merge into resident
        /// term containers; used while replaying rows during load.
        /// </summary>
        public void AddToIndexFast(List<IndexDocument> documents)
        {
            if (!documents.FastAny())
            {
                return;
            }

            var dictTerm = GetTermDict(documents);
            var fileRows = new ConcurrentBag<FileRow>();
            if (dictTerm.FastAny())
            {
                Parallel.ForEach(dictTerm, r =>
                {
                    var termId = r.Key;

                    var fileRow = new FileRow
                    {
                        id = termId, bytes = TermDocumentContainer.SerializeBytes(termId, r.Value)
                    };
                    fileRows.Add(fileRow);
                });

                _fileDataBaseTerms.Write(fileRows.ToList());
            }

            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);
        }

        /// <summary>
        /// Optionally indexes the documents, then always caches them.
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
        /// A later document with the same id overwrites the earlier one, and _count is refreshed
        /// under the same lock.
        /// </summary>
        private void AddDocuments(List<IndexDocument> temp)
        {
            lock (_lockDict)
            {
                foreach (var item in temp)
                {
                    _documents[item.Id] = item;
                }

                _count = _documents.Count;
            }
        }

        /// <summary>
        /// Ids come from Ids, else ArrayIds; if neither is given or the list is empty, the result
        /// is empty. Deleted ids and ids without a header row are skipped. The rest are read as
        /// full rows in batches of 1000, decoded as UTF-8, stripped of blank rows and mapped by the
        /// row reader into TValue.
        /// </summary>
        public List<TValue> Get<TValue>(DocumentRequest request)
        {
            IEnumerable<long>? ids = null;
            var limit = 0;
            if (request.Ids != null)
            {
                limit = request.Ids.Count;
                ids = request.Ids;
            }
            else
            if (request.ArrayIds != null)
            {
                ids = request.ArrayIds;
                limit = request.ArrayIds.Length;
            }

            if (limit == 0 || ids == null)
            {
                return new List<TValue>(0);
            }

            var result = new List<TValue>(limit);
            var rows = new List<FileRowInfo>(limit);
            foreach (var id in ids)
            {
                if (_fileDataBaseDeleted.ContainsKey(id))
                {
                    continue;
                }

                if (_fileDataBaseDocuments.ContainsKey(id))
                {
                    rows.Add(_fileDataBaseDocuments[id]);
                }
            }

            if (rows.Count > 0)
            {
                var mapped = new List<TValue>(rows.Count);
                var total = GC.GetTotalMemory(false);

                rows.Batch(1_000, items =>
                {
                    var allFiles = _fileDataBaseDocuments.Read(items);
                    var bytes = allFiles.Select(x => Encoding.UTF8.GetString(x
                        .bytes)).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                    mapped.AddRange(_fileRowReader.Map<TValue>(bytes));
                });
                var total2 = GC.GetTotalMemory(false);
                // Logs the requested count and the managed heap size in megabytes before and after
                // reading.
                _localLogger?.Info($"{limit}:{total / 1024 / 1024}-{total2 / 1024 / 1024}");
                return mapped;
            }

            return result;
        }

        /// <summary>
        /// Same selection as Get&lt;TValue&gt;, but returns the raw full rows without decoding or
        /// mapping.
        /// </summary>
        public List<FileRow> GetFull(DocumentRequest request)
        {
            IEnumerable<long>? ids = null;
            var limit = 0;
            if (request.Ids != null)
            {
                limit = request.Ids.Count;
                ids = request.Ids;
            }
            else
            if (request.ArrayIds != null)
            {
                ids = request.ArrayIds;
                limit = request.ArrayIds.Length;
            }

            if (limit == 0 || ids == null)
            {
                return new List<FileRow>(0);
            }

            var result = new List<FileRow>(limit);
            var rows = new List<FileRowInfo>(limit);
            foreach (var id in ids)
            {
                if (_fileDataBaseDeleted.ContainsKey(id))
                {
                    continue;
                }

                if (_fileDataBaseDocuments.ContainsKey(id))
                {
                    rows.Add(_fileDataBaseDocuments[id]);
                }
            }

            if (rows.Count > 0)
            {
                var mapped = new List<FileRow>(rows.Count);
                var total = GC.GetTotalMemory(false);

                rows.Batch(1_000, items =>
                {
                    var allFiles = _fileDataBaseDocuments.Read(items);
                    mapped.AddRange(allFiles);
                });
                
                return mapped;
            }

            return result;
        }

        /// <summary>
        /// Requests by internal id are served from short documents, not full rows.
        /// </summary>
        public override List<IndexDocument> Get(DocumentRequest request)
        {
            return GetShort(request);
        }

        /// <summary>
        /// A null or empty input returns an empty list; otherwise external ids are translated to
        /// internal ids and looked up through the short path.
        /// </summary>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            if (externalIds == null)
            {
                return new List<IndexDocument>(0);
            }

            var extIds = externalIds.ToArray();
            if (!extIds.Any())
            {
                return new List<IndexDocument>(0);
            }

            var ids = _documentExternalIds.Find(extIds);
            if (ids.FastAny())
            {
                return Get(new DocumentRequest {Ids = ids});
            }

            return new List<IndexDocument>(0);
        }

        /// <summary>
        /// Only runs once the state is at least Ready2. It reads postings rows only for terms not
        /// already in memory and checks each term again after reading. Several rows carrying the
        /// same term id are merged into one container before being added.
        /// </summary>
        public void LoadTerms(List<long> termids)
        {
            if (IndexState < IndexState.Ready2)
            {
                return;
            }

            {
                var rowsToLoad = new List<FileRowPositionInfo>();
                foreach (var id in termids)
                {
                    if (!_indexContainer.ContainsTerm(id))
                    {
                        var row = _fileDataBaseTerms[id];
                        if (row != null)
                        {
                            rowsToLoad.Add(row);
                        }
                    }
                }

                if (rowsToLoad.FastAny())
                {
                    var loadInMemory = new List<long>();
                    var allFiles = _fileDataBaseTerms.Read(rowsToLoad);
                    var dictTc = new Dictionary<long, TermDocumentContainer>();
                    foreach (var fir in allFiles)
                    {
                        if (!_indexContainer.ContainsTerm(fir.id))
                        {
                            var container = TermDocumentContainer.DeserializeBytes(fir.bytes);
                            if (container != null)
                            {
                                var key = container.TermId;
                                loadInMemory.AddRange(container.Documents);
                                if (!dictTc.ContainsKey(key))
                                {
                                    dictTc.Add(key, container);
                                }
                                else
                                {
                                    dictTc[key].AddNoLock(container.Documents);
                                }
                            }
                        }
                    }

                    _indexContainer.AddTerms(dictTc.Values.ToList());
                }
            }
        }

        /// <summary>
        /// Keeps, in input order, only the ids that have a postings row in the term database.
        /// </summary>
        public List<long> GetExistsTermIds(List<long> termids)
        {
            var set = new List<long>(termids.Count);
            foreach (var id in termids)
            {
                if (_fileDataBaseTerms.ContainsKey(id))
                {
                    set.Add(id);
                }
            }

            return set;
        }

        /// <summary>
        /// First pass collects short rows for ids that are neither deleted nor cached and loads
        /// them into the cache without indexing. The second pass returns cached documents in
        /// request order; ids found nowhere are silently dropped.
        /// </summary>
        private List<IndexDocument> GetShort(DocumentRequest request)
        {
            IEnumerable<long>? ids = null;
            var limit = 0;
            if (request.Ids != null)
            {
                limit = request.Ids.Count;
                ids = request.Ids;
            }
            else
            if (request.ArrayIds != null)
            {
                ids = request.ArrayIds;
                limit = request.ArrayIds.Length;
            }

            if (limit == 0 || ids == null)
            {
                return new List<IndexDocument>(0);
            }

            var result = new List<IndexDocument>(limit);
            var listLoad = new List<FileRowPositionInfo>(limit);
            foreach (var id in ids)
            {
                if (_fileDataBaseDeleted.ContainsKey(id))
                {
                    continue;
                }

                if (_documents.ContainsKey(id))
                {
                    continue;
                }

                if (_fileDataBaseShort.ContainsKey(id))
                {
                    listLoad.Add(_fileDataBaseShort[id]);
                }
            }

            LoadShortDocuments(listLoad, false);

            foreach (var id in ids)
            {
                if (_fileDataBaseDeleted.ContainsKey(id))
                {
                    continue;
                }

                if (_documents.ContainsKey(id))
                {
                    result.Add(_documents[id]);
                }
            }

            return result;
        }

        /// <summary>
        /// When addToStore is true, documents go into the cache and are indexed only if addToIndex
        /// is set. When false, they go only through AddToIndexFast, and addToIndex is ignored.
        /// </summary>
        private List<IndexDocument> LoadShortDocuments(List<FileRowPositionInfo> rows, bool addToIndex, bool addToStore = true)
        {
            var mapped = new List<IndexDocument>();
            if (rows.Count > 0)
            {
                var allFiles = _fileDataBaseShort.Read(rows);
                mapped = MapShort(allFiles);
                
                if (addToStore)
                {
                    Add(mapped, addToIndex);
                }
                else
                {
                    AddToIndexFast(mapped);
                }
            }

            return mapped;
        }

        /// <summary>
        /// Returns the live container, which LoadTmp3 may replace with a larger one.
        /// </summary>
        public IIndexTermDocumentContainer GetIndex()
        {
            return _indexContainer;
        }

        /// <summary>
        /// Count of ids issued so far, also reported as Total by GetIndexInfo.
        /// </summary>
        public long Sequence()
        {
            return _sequence.Count;
        }

        public IndexState State()
        {
            return IndexState;
        }

        /// <summary>
        /// Number of cached documents, not the number stored on disk.
        /// </summary>
        public long GetCount()
        {
            return _count;
        }

        /// <summary>
        /// Close(true) returns early on an index that was never loaded, but the repeaters are
        /// disposed in every case.
        /// </summary>
        public void Dispose()
        {
            SyncToDiskIndex();
            Close(true);
            _repeater.Dispose();
            _repeaterHalf.Dispose();
        }

        /// <summary>
        /// Очищает данные
        /// </summary>
        public void Clear()
        {
            // Closes the term container and empties the document cache; the new-document queue and
            // the files on disk are left as they are.
            lock (_lockDict)
            {
                _indexContainer?.Close();
                _documents = new Dictionary<long, IndexDocument>();

                _count = 0;
            }
        }

        public long SizeOf()
        {
            return -1;
        }

        /// <summary>
        /// Returns null when the id is deleted or not found, through FirstOrDefault on the short
        /// path.
        /// </summary>
        public override IndexDocument Get(long id)
        {
            return Get(new DocumentRequest {ArrayIds = new[] {id}}).FirstOrDefault();
        }

        /// <summary>
        /// The name is the source file name without its extension.
        /// </summary>
        public override string ToString()
        {
            return _name ?? "";
        }

        /// <summary>
        /// These term lookups go through the TermRepository property, so the first call may create
        /// the file-based repository.
        /// </summary>
        public List<Term> GetTerms(List<long> ids)
        {
            return TermRepository.Get(ids);
        }

        public Term GetTerm(string word)
        {
            return TermRepository.Get(word);
        }

        public List<Term> FindTerms(string word)
        {
            return TermRepository.Find(word);
        }

        /// <summary>
        /// Flushing delegates to the same routine the four-minute repeater runs.
        /// </summary>
        public void Flush()
        {
            SyncToDiskIndex();
        }

        public void CopyTo(IDocumentIndex documentIndex)
        {
            throw new NotImplementedException();
        }

        public void Stream(System.IO.Stream stream, string type)
        {
            throw new NotImplementedException();
        }

        public void AddFilter(List<DocumentFilter> items)
        {
            throw new NotImplementedException();
        }

        public void Export(System.IO.Stream stream)
        {
            throw new NotImplementedException();
        }

        public void Import(System.IO.Stream stream)
        {
            throw new NotImplementedException();
        }
    }
}
