/*
 * Spreads documents over several on-disk shards, each an InternalDiskDocumentIndex kept in
 * _indexes under an upper-cased key, and answers most reads by asking every shard and merging the
 * answers. Loading is lazy: the first IsReady call queues InitShard on ShardIndexLoadQueue, which
 * reads the name file, opens a shard for each folder found, waits for each shard to become ready,
 * then starts a 60-second repeater and marks the index Ready. Save(IndexDocument[]) waits for
 * readiness and hands off to SaveLocal, which routes each document by its shard key into a
 * ShardDocumentBatch and pushes the batches to their shards in parallel. IndexState serves both as
 * a progress marker and as a gate checked by IsReady, Save, Search and the flush path, while _sync
 * guards changes to the shard map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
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

namespace Bralanor.Search.Core.Indexes
{
    /// <summary>
    ///     Хранение шардов на диске
    /// </summary>
    public sealed class DiskShardDocumentIndex : IDocumentIndex, IDocumentIndexTerm
    {
        /// <summary>
        /// Taken from the shard settings in the constructor; when it is 1, SaveLocal skips batching
        /// and writes everything to the single shard named "0".
        /// </summary>
        private int _shardCount = 16; // шардинг для многопоточной записи
        private readonly object _sync = new();
        private readonly object _lockLoadFile = new();

        /// <summary>
        /// Read only by Sequence(); no method in this class changes it.
        /// </summary>
        private readonly Sequence _sequence = new(-1);

        private readonly ConcurrentQueue<ThreadShardInfo> _concurrentQueue = new();

        private readonly object _saveSync = new();
        private readonly object _lockTreadExSync = new();
        private readonly Dictionary<int, Exception> _threads = new();
        /// <summary>
        /// Shard key to write batch; GetGroup adds entries under _syncGroup and nothing here
        /// removes them, so SaveLocal's snapshot grows with every key ever seen.
        /// </summary>
        private Dictionary<string, ShardDocumentBatch> _groups = new(32);
        private readonly object _syncGroup = new();


        /// <summary>
        /// Serialises the repeater's SyncIndex with the flush in SyncIndexLocal so a forced
        /// collection and a state change never overlap.
        /// </summary>
        private readonly object _lockIndex = new();


        /// <summary>
        /// Root folder of this index: the settings folder, plus the index name as a subfolder when
        /// a name is given.
        /// </summary>
        private readonly string _folderName;

        /// <summary>
        /// Path of the text file that holds the index name; InitShard reads it if present,
        /// otherwise SaveIndexInfo creates it.
        /// </summary>
        private string _fileNameInfo;

        /// <summary>
        ///     Название индекса
        /// </summary>
        private string _name;

        /// <summary>
        ///     Настройки шарда
        /// </summary>
        private readonly IShardSettings _shardSettings;

        /// <summary>
        ///     Морфология
        /// </summary>
        private readonly IMorphology _morphology;

        /// <summary>
        ///     Логирование
        /// </summary>
        private readonly ILocalLogger _localLogger;

        /// <summary>
        ///     Выборка слов
        /// </summary>
        private readonly IWordSelector _wordSelector;

        /// <summary>
        ///     Шарды
        /// </summary>
        private readonly Dictionary<string, InternalDiskDocumentIndex> _indexes;

        /// <summary>
        /// Set only at the end of a successful InitShard and cleared by Close; IsReady's fast path
        /// needs both this and IndexState Ready.
        /// </summary>
        private bool _isReady;

        /// <summary>
        ///     Индекс начала модификации
        /// </summary>
        private DateTime? _memoryDocumentIndexTimeStamp;

        /// <summary>
        /// Created and started in InitShard once every shard is ready; it calls SyncIndex every
        /// 60000 ms.
        /// </summary>
        private TaskRepeater _repeater;
        /// <summary>
        /// Filled by InitShard when opening a shard folder throws; ErrorMessage puts it ahead of
        /// the shard messages.
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// Holds the load task returned by ShardIndexLoadQueue while InitShard is queued or
        /// running; the queued delegate resets it to null in its finally block.
        /// </summary>
        private Task _initShard;

        /// <summary>
        /// Builds default ShardSettings from the folder and name and uses an IndexWordSelector for
        /// term selection.
        /// </summary>
        public DiskShardDocumentIndex(string folderName, string name) : this(
            new ShardSettings(folderName, name), new IndexWordSelector())
        {
        }

        /// <summary>
        /// Passes null as the logger, so every log call in this class goes through the
        /// null-conditional operator and logs nothing in that case.
        /// </summary>
        public DiskShardDocumentIndex(IShardSettings shardSettings, IWordSelector wordSelector) : this(shardSettings,
            new DefaultMorphology(wordSelector), wordSelector, null!)
        {
        }

        public DiskShardDocumentIndex(IShardSettings shardSettings,
                                      IMorphology morphology,
                                      IWordSelector wordSelector,
                                      ILocalLogger localLogger)
        {
            // Also sizes the initial capacity of the shard dictionary below.
            _shardCount = (int) shardSettings.ShardCount;

            _indexes = new Dictionary<string, InternalDiskDocumentIndex>(_shardCount);
            _folderName = shardSettings.FolderName;
            // Example: folder "data" and name "docs" give "data/docs" as the root; an empty name
            // keeps "data".
            if (!string.IsNullOrEmpty(shardSettings.Name)) _folderName = Path.Combine(_folderName, shardSettings.Name);

            _name = shardSettings.Name;
            _shardSettings = shardSettings;
            _morphology = morphology;
            _localLogger = localLogger;
            // Falls back to a new IndexWordSelector when none is given; the morphology passed in
            // is stored as given.
            _wordSelector = wordSelector ?? new IndexWordSelector();

            // The root is created eagerly so that SaveIndexInfo and shard creation can write into
            // it without checks.
            if (!Directory.Exists(_folderName)) Directory.CreateDirectory(_folderName);
            _fileNameInfo = Path.Combine(_folderName,
                                         "Meta.sinfo");
        }

        /// <summary>
        ///     Инициализация шарда
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void InitShard()
        {
            // Each stage of loading is published through IndexState so ErrorMessage, GetIndexInfo
            // and IsReady callers can see where loading stands.
            IndexState = IndexState.ReadRowsDisk;

            if (File.Exists(_fileNameInfo))
            {
                // The name stored on disk takes precedence over the one from the settings.
                _name = File.ReadAllText(_fileNameInfo, Encoding.UTF8);
            }
            else
            {
                // First load of a fresh folder: the settings name is written so later loads read
                // it back.
                SaveIndexInfo();
            }

            IndexState = IndexState.MapFromDisk;
            // Each entry found under the root carries the Path and Name that TryGet uses to open
            // one shard.
            var folders =
                IndexFolderHelper.GetIndexData(_folderName,
                                               "Meta.info");
            // A failing folder is logged and recorded, but the loop goes on so the remaining
            // shards are still opened.
            foreach (var folder in folders)
            {
                try
                {
                    // isReady is false here so opening shards does not block; the wait for
                    // readiness happens in the loop below.
                    TryGet(folder.Path, folder.Name, false);
                }
                catch (Exception ex)
                {
                    IndexState = IndexState.Error;
                    _errorMessage = ex.ToString();
                    _localLogger?.Error(ex.Message, ex);
                }
            }

            // On any folder error the load stops here: _isReady stays false and no repeater is
            // started.
            if (IndexState == IndexState.Error) return;

            IndexState = IndexState.Reindex;
            // Polls each shard once a second until it reports ready; a shard that sets an error
            // message ends the load in the Error state.
            foreach (var index in _indexes)
                while (!index.Value.IsReady)
                {
                    Thread.Sleep(1000);
                    if (!string.IsNullOrEmpty(index.Value.ErrorMessage))
                    {
                        IndexState = IndexState.Error;
                        return;
                    }
                }

            // Started only after all shards are ready, so SyncIndex never runs against a
            // half-loaded index.
            _repeater = new TaskRepeater(SyncIndex, 60000, _localLogger);
            _repeater.Start();

            // State goes to Ready before _isReady is set; IsReady's fast path needs both.
            IndexState = IndexState.Ready;
            _isReady = true;
        }


        /// <summary>
        ///     Синхронизация шардов
        /// </summary>
        private void SyncIndex()
        {
            // Runs on the repeater; the IsReady check also starts loading if the index is not
            // loaded yet.
            if (IsReady)
                lock (_lockIndex)
                {
                    // Forces a full blocking generation 2 collection only while the index is
                    // Ready, so it never runs during a flush or load.
                    if (IndexState == IndexState.Ready)
                        GC.Collect(2, GCCollectionMode.Forced);
                }
        }

        /// <summary>
        ///     Синхронизация шардов
        /// </summary>
        private void SyncIndexLocal(bool skipCount = false)
        {
            lock (_lockIndex)
            {
                // Only the skipCount path does any work; with false the method takes the lock and
                // returns.
                if (skipCount)
                {
                    // A flush is skipped unless the index is Ready, so it cannot break into
                    // loading, an error or a closed index.
                    if (IndexState != IndexState.Ready) return;

                    try
                    {
                        _localLogger?.Info("Start flush " + _name);
                        IndexState = IndexState.Sync;
                        // Resets the modification timestamp that Save sets on the first write
                        // after a flush.
                        _memoryDocumentIndexTimeStamp = null;

                        IndexState = IndexState.Ready;
                        GC.Collect(2, GCCollectionMode.Forced);
                        _localLogger?.Info("End flush " + _name);
                    }
                    catch (Exception ex)
                    {
                        _localLogger?.Error(_name + ":" + ex.Message, ex);
                    }
                    finally
                    {
                        // Ensures the state returns to Ready even when logging or the collection
                        // throws, so Save and Search are not left blocked in Sync.
                        IndexState = IndexState.Ready;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current name as UTF-8 text to the name file, replacing any earlier content.
        /// </summary>
        private void SaveIndexInfo()
        {
            File.WriteAllText(_fileNameInfo, _name, Encoding.UTF8);
        }

        internal ShardDocumentBatch GetGroup(string key)
        {
            // Looked up under _syncGroup so that each shard key gets exactly one batch.
            lock (_syncGroup)
            {
                // A new key gets a fresh batch that is stored before it is returned, so later
                // calls with the same key get that same object.
                if (!_groups.ContainsKey(key))
                {
                    var result = new ShardDocumentBatch(key, 100);
                    _groups[key] = result;
                    return result;
                }

                return _groups[key];
            }
        }

        private InternalDiskDocumentIndex TryGet(string folder, string name, bool isReady = false)
        {
            // Shard keys are case-insensitive by upper-casing: "ab" and "AB" map to the same shard
            // entry "AB".
            var tName = name.ToUpperInvariant();
            InternalDiskDocumentIndex result = null;
            // Double-checked creation: the unlocked check skips the lock for known shards, the
            // check inside _sync makes sure only one thread builds a given shard.
            if (!_indexes.ContainsKey(tName))
                lock (_sync)
                {
                    if (!_indexes.ContainsKey(tName))
                    {
                        result = GetDiskDocumentIndex(folder, tName);
                        _indexes[tName] = result;
                    }
                }


            // Reached when the shard already existed or another thread created it first; the
            // lookup is repeated under _sync to read the stored instance.
            if (result == null && _indexes.ContainsKey(tName))
            {
                lock (_sync) //load in other thread
                {
                    result = _indexes[tName];
                }
            }


            while (isReady && !result.IsReady) Thread.Sleep(100);

            // With isReady true the loop above polls every 100 ms until the shard reports ready,
            // so writers never save into a loading shard.
            return result;
        }

        /// <summary>
        ///     Получить дисковый индекс
        /// </summary>
        private InternalDiskDocumentIndex GetDiskDocumentIndex(string folder, string name)
        {
            // Each shard gets the shared morphology, word selector and logger of this index; the
            // folder is used only when the shard is first created.
            return new InternalDiskDocumentIndex(folder, name, _morphology, _wordSelector, _localLogger);
        }

        /// <summary>
        ///     Текущее состояние индекса
        /// </summary>
        public IndexState IndexState { get; private set; }

        /// <summary>
        ///     Лог из шардов
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                // Combines this index's load error with one line per shard; shards with no error
                // still add an empty line.
                var result = new StringBuilder();
                if (!string.IsNullOrEmpty(_errorMessage)) result.AppendLine(_errorMessage);
                foreach (var pair in _indexes) result.AppendLine(pair.Value.ErrorMessage);

                return result.ToString();
            }
        }

        /// <summary>
        ///     Флаг готовности
        /// </summary>
        public bool IsReady
        {
            get
            {
                // Lock-free fast path for the common case of an index that is already loaded.
                if (_isReady && IndexState == IndexState.Ready) return true;

                // Any state ordered after LoadIndex in the enum means loading is under way or has
                // ended otherwise, so no new load is queued.
                if (IndexState > IndexState.LoadIndex) return false;

                // The checks are repeated under _lockLoadFile so that concurrent first callers
                // queue InitShard only once.
                lock (_lockLoadFile)
                {
                    if (_isReady && IndexState == IndexState.Ready) return true;

                    if (IndexState > IndexState.LoadIndex) return false;

                    // Setting LoadIndex before queueing makes later callers stop at the check
                    // above instead of queueing again.
                    IndexState = IndexState.LoadIndex;
                    if (!_isReady)
                        _initShard = ShardIndexLoadQueue.Instance.Add(() =>
                        {
                            try
                            {
                                InitShard();
                            }
                            catch (Exception ex)
                            {
                                // Exceptions escaping InitShard are logged and turn the index into
                                // the Error state instead of reaching the queue.
                                _localLogger?.Error(ex.Message,ex);              
                                IndexState = IndexState.Error;
                            }
                            finally
                            {
                                _initShard = null;
                            }
                        });

                    // Returns the state at this moment and does not wait for the queued load;
                    // callers such as Save poll IsReady again.
                    return IndexState == IndexState.Ready;
                }
            }
        }

        public void AddFilter(List<DocumentFilter> items)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Удалить все записи
        /// </summary>
        public void Clear()
        {
            // Flushes first, which also checks that the index is Ready, then clears every shard.
            SyncIndexLocal(true);
            foreach (var index in _indexes) index.Value.Clear();
        }

        public void Close()
        {
            // State and flag change before the shards close, so IsReady's fast path no longer
            // reports the index as ready.
            IndexState = IndexState.Close;
            _isReady = false;
            foreach (var index in _indexes) index.Value.Close();
        }

        /// <summary>
        ///     Обновить/Добавить документы
        /// </summary>
        /// <param name="items"></param>
        public void Save(List<IndexDocument> items)
        {
            SaveLocal(items);
        }

        /// <summary>
        ///     Удалить документы
        /// </summary>
        /// <param name="externalIds"></param>
        public void Delete(IEnumerable<string> externalIds)
        {
            // The ids are materialised once so every shard receives the same array and the input
            // is enumerated only once.
            var tIds = externalIds as string[] ?? externalIds.ToArray();
            foreach (var index in _indexes) index.Value.Delete(tIds);
        }

        public void Dispose()
        {
            // Disposes each shard; the repeater started in InitShard is not touched here.
            foreach (var index in _indexes) index.Value.Dispose();
        }

        /// <summary>
        ///     Удалить индекс
        /// </summary>
        public void Drop()
        {
            // Each shard drops its own data first, then the whole root folder including the name
            // file is deleted.
            foreach (var index in _indexes) index.Value.Drop();
            FileIoHelper.Delete(_folderName);
        }

        /// <summary>
        ///     Проверяет наличие внешних ключей. Возвращает список ключей присутствующих в индексе
        /// </summary>
        /// <param name="externalIds"></param>
        /// <returns>внешние ключи</returns>
        public List<string> Exists(IEnumerable<string> externalIds)
        {
            var result = new List<string>();
            // Each shard returns the ids it holds, and the results are concatenated in shard
            // enumeration order.
            var tIds = externalIds as string[] ?? externalIds.ToArray();
            foreach (var index in _indexes)
                result.AddRange(
                    index.Value.Exists(tIds));
            return result;
        }

        /// <summary>
        ///     Экспорт в другой индекс
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            // Shards are exported in parallel, so the target's Save may be called from several
            // threads at once.
            Parallel.ForEach(_indexes.Values, index =>
                                              {
                                                  // Internal ids from 0 up to and including the
                                                  // shard's sequence value are visited; ids that
                                                  // return no document are skipped.
                                                  var id = index.Sequence();
                                                  var buffer = new List<IndexDocument>(200);

                                                  for (long i = 0; i <= id; i++)
                                                  {
                                                      var doc = index.Get(i);
                                                      if (doc != null) buffer.Add(doc);

                                                      // Documents are sent in chunks of 200: a shard with
                                                      // 450 documents produces saves of 200, 200 and a
                                                      // final 50.
                                                      if (buffer.Count >= 200)
                                                      {
                                                          documentIndex.Save(buffer.ToArray());
                                                          buffer.Clear();
                                                      }
                                                  }

                                                  // The remainder is saved after the loop even when it
                                                  // is empty.
                                                  documentIndex.Save(buffer.ToArray());
                                              });
        }

        /// <summary>
        ///     Поиск в индексе слова в определенном поле
        ///     возвращает словарь индекс документа с частотой термина в поле
        /// </summary>
        public IDictionary<long, FindTermResult> Find(string field,
                                                      List<long> termIds,
                                                      IDictionary<long, FindTermResult> docIds)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поиск в индексе слова
        ///     возвращает словарь индекс документа с частотой термина в поле
        /// </summary>
        /// <param name="termIds"></param>
        /// <param name="docIds"></param>
        /// <returns></returns>
        public IDictionary<long, FindTermResult> Find(List<long> termIds,
                                                      IDictionary<long, FindTermResult> docIds,
                                                      bool highlight)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поиск в индексе слова в определенном поле
        ///     возвращает словарь индекс документа с частотой термина в поле
        /// </summary>
        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поиск в индексе слова
        /// </summary>
        /// <param name="termIds"></param>
        /// <returns></returns>
        public IDictionary<long, FindTermResult> Find(List<long> termIds)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поиск в индексе слова
        /// </summary>
        /// <param name="termIds"></param>
        /// <param name="docIds"></param>
        /// <returns></returns>
        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поиск в индексе слова
        ///     возвращает словарь индекс документа с количеством необходимых двух слов
        /// </summary>
        /// <param name="termIds"></param>
        /// <param name="termIds2"></param>
        /// <returns></returns>
        public IDictionary<long, FindTermResult> FindGroup(string field, List<long> termIds, List<long> termIds2)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поиск терма по словоформе без учета регистра
        /// </summary>
        /// <param name="word"></param>
        /// <returns>множкество совпадающих термов</returns>
        public List<Term> FindTerms(string word)
        {
            var result = new List<Term>();
            // Terms from every shard are concatenated, so a word indexed in several shards appears
            // once per shard.
            foreach (var pair in _indexes) result.AddRange(pair.Value.FindTerms(word));

            return result;
        }

        /// <summary>
        ///     Получить множество документов
        /// </summary>
        /// <param name="externalIds"></param>
        /// <returns></returns>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            var result = new List<IndexDocument>();
            var tIds = externalIds as string[] ?? externalIds.ToArray();
            foreach (var pair in _indexes) result.AddRange(pair.Value.Get(tIds));

            return result;
        }

        /// <summary>
        ///     Получить множество id по множеству id документа
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
        {
            var result = new Dictionary<long, string>();
            // Materialised once so each shard sees the same array.
            var tIds = ids as long[] ?? ids.ToArray();
            foreach (var docIndexes in _indexes.Values)
            {
                var keys = docIndexes.GetExternalIds(tIds);
                // When two shards return the same internal id, the shard enumerated later wins.
                foreach (var key in keys) result[key.Key] = key.Value;
            }

            return result;
        }

        /// <summary>
        ///     Получить первые n документов
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IndexDocument> Get(int top)
        {
            var result = new List<IndexDocument>();
            // Each shard is asked for up to top documents and the loop stops once enough are
            // gathered.
            foreach (var pair in _indexes)
            {
                result.AddRange(pair.Value.Get(top));
                if (result.Count >= top) break;
            }

            // Trims the overshoot: with top 10 and shards returning 6 and 7, 13 are collected and
            // 10 are returned.
            return result.Take(top);
        }

        /// <summary>
        ///     Получить множество документов по их Id
        /// </summary>
        /// <param name="ids">Множество id</param>
        /// <returns>множество документов</returns>
        public IEnumerable<IndexDocument> Get(List<long> ids)
        {
            var result = new List<IndexDocument>();
            foreach (var pair in _indexes) result.AddRange(pair.Value.Get(ids));

            return result;
        }

        /// <summary>
        ///     Получить множество документов по запросу фильтра
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public List<IndexDocument> Get(DocumentRequest request)
        {
            // Only the shard named in the request is asked; an unknown shard yields null rather
            // than an empty list.
            return GetIndex(request.Shard)?.Get(request);
        }

        private InternalDiskDocumentIndex GetIndex(string shard)
        {
            InternalDiskDocumentIndex result = null;
            lock (_sync)
            {
                // The key is looked up exactly as given, so it must already be the upper-cased
                // form that TryGet stores.
                if (_indexes.ContainsKey(shard)) result = _indexes[shard];
            }

            return result;
        }

        /// <summary>
        ///     Получить количество доступных для поиска документов в индекса
        /// </summary>
        /// <returns></returns>
        public long GetCount()
        {
            long docs = 0;
            // Sums the searchable document counts reported by each shard.
            foreach (var index in _indexes) docs += index.Value.GetCount();

            return docs;
        }

        /// <summary>
        ///     Получить все существующие Id
        /// </summary>
        /// <param name="termIds"></param>
        /// <returns></returns>
        public List<long> GetExistsTermIds(List<long> termIds)
        {
            var result = new List<long>();
            foreach (var index in _indexes) result.AddRange(index.Value.GetExistsTermIds(termIds));

            return result;
        }

        public long GetFreqOfTerms(List<long> termIds)
        {
            long result = 0;
            foreach (var index in _indexes) result += index.Value.GetFreqOfTerms(termIds);

            return result;
        }

        public double GetIdf(List<long> termIds)
        {
            double idf = 0;
            // The per-shard values are added together, not recomputed over the combined
            // collection.
            foreach (var index in _indexes) idf += index.Value.GetIdf(termIds);

            return idf;
        }

        public double GetIdf(long termId)
        {
            double idf = 0;
            // Wraps the single id in a list so the same per-shard call as the list overload is
            // used, and sums the results.
            foreach (var index in _indexes) idf += index.Value.GetIdf(new List<long> {termId});

            return idf;
        }

        public IIndexTermDocumentContainer GetIndex()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Получить множество документов по множеству внешних ключей
        /// </summary>
        /// <param name="externalIds"></param>
        /// <returns></returns>
        public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds)
        {
            var result = new List<IndexDocument>();
            var tIds = externalIds as string[] ?? externalIds.ToArray();
            // Collects the matching documents from every shard into one container.
            foreach (var index in _indexes.Values) result.AddRange(index.Get(tIds));

            return new IndexTermDocumentContainer(result);
        }

        /// <summary>
        ///     Получить документ по терму
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public Term GetTerm(string word)
        {
            // Returns the first non-null term in dictionary enumeration order, so only one shard's
            // version of a shared word is returned.
            foreach (var index in _indexes)
            {
                var term = index.Value.GetTerm(word);
                if (term != null) return term;
            }
            return null;
        }

        /// <summary>
        ///     Получить информацию об индексе
        /// </summary>
        /// <returns></returns>
        public IndexRepositoryInfo GetIndexInfo()
        {
            // Term readiness starts as true and is lowered by the loop below.
            var termRepositoryInfo = new TermRepositoryInfo {IsReady = true};

            var indexRepositoryInfo = new IndexRepositoryInfo
            {
                Name = _name,
                TermRepositoryInfo = termRepositoryInfo,
                IsReady = _isReady
            };

            foreach (var storage in _indexes)
            {
                var fileIndex = storage.Value.GetIndexInfo();
                var item = fileIndex.TermRepositoryInfo;
                if (item != null)
                {
                    // Only the first shard without readiness lowers the flag and is left out of
                    // ShardReady; every other shard, ready or not, increments ShardReady.
                    if (!fileIndex.IsReady && termRepositoryInfo.IsReady)
                        termRepositoryInfo.IsReady = false;
                    else
                        termRepositoryInfo.ShardReady++;
                    termRepositoryInfo.ErrorMessage +=
                        item.ErrorMessage;
                    termRepositoryInfo.WildCardCount +=
                        item.WildCardCount;
                    termRepositoryInfo.TreeItemCount +=
                        item.TreeItemCount;
                    termRepositoryInfo.Count += item.Count;
                }

                indexRepositoryInfo.Total += fileIndex.Total;
                indexRepositoryInfo.LoadDocumentCount += fileIndex.LoadDocumentCount;
                indexRepositoryInfo.InMemoryTermCount += fileIndex.InMemoryTermCount;
                // Overwritten for each shard, so the reported State is that of the last shard
                // enumerated.
                indexRepositoryInfo.State = fileIndex.State;
                // IsReady starts from _isReady and any shard not in the Ready state clears it.
                if (fileIndex.State == IndexState.Ready)
                    indexRepositoryInfo.ShardReady++;
                else
                    indexRepositoryInfo.IsReady = false;

                indexRepositoryInfo.UniqueCount += fileIndex.UniqueCount;
                indexRepositoryInfo.TermCount += fileIndex.TermCount;
                indexRepositoryInfo.IndexSize += fileIndex.IndexSize;
                // Each non-empty shard error is appended on its own line.
                if (!string.IsNullOrEmpty(fileIndex.ErrorMessage))
                    indexRepositoryInfo.ErrorMessage +=
                        Environment.NewLine + fileIndex.ErrorMessage;
            }

            return indexRepositoryInfo;
        }

        /// <summary>
        ///     Получить множество термов
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<Term> GetTerms(List<long> ids)
        {
            var result = new List<Term>();
            foreach (var index in _indexes) result.AddRange(index.Value.GetTerms(ids));

            return result;
        }

        /// <summary>
        ///     Запрос термов в память с диска
        /// </summary>
        /// <param name="termIds"></param>
        public void LoadTerms(List<long> termIds)
        {
            foreach (var index in _indexes) index.Value.LoadTerms(termIds);
        }

        public void Reindex()
        {
            foreach (var index in _indexes) index.Value.Reindex();
        }

        /// <summary>
        ///     Сохранить документы
        /// </summary>
        /// <param name="items"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public void Save(IndexDocument[] items)
        {
            // The IsReady call may itself queue loading; the single 4-second wait gives that load
            // time before the save is refused.
            if (!IsReady)
            {
                // Example: the first save on a cold index queues the load, sleeps 4000 ms and
                // proceeds only if loading has finished by then, otherwise it throws.
                Thread.Sleep(4 * 1000);
                if (!IsReady)
                    throw new InvalidOperationException($"{_name} Index is not ready for save. State:{IndexState}");
            }

            // Records the time of the first save since the last flush; SyncIndexLocal clears it.
            if (_memoryDocumentIndexTimeStamp == null) _memoryDocumentIndexTimeStamp = DateTime.UtcNow;

            SaveLocal(null, items);
        }

        private void SaveLocal(List<IndexDocument> items = null, params IndexDocument[] array)
        {
            // With one shard, batching is skipped and the documents go straight to the shard "0"
            // under the root, waiting for it to be ready.
            if (_shardCount == 1)
            {
                var shard = TryGet(_folderName, "0", true);
                // The array is used when it has items; the list is used only when the array is
                // empty.
                if (array.FastAny())
                    shard.Save(array);
                else if (items.FastAny())
                    shard.Save(items);
                return;
            }

            // Each document is added to the batch of its shard key; with no documents in either
            // input the method returns before touching any shard.
            if (array.FastAny())
                foreach (var value in array) GetGroup(value.GetShardIndex(1)).Add(value);
            else if (items.FastAny())
                foreach (var value in items)
                    GetGroup(value.GetShardIndex(1)).Add(value);
            else
                return;

            KeyValuePair<string, ShardDocumentBatch>[] groups;
            // The batch map is copied under _syncGroup so that parallel writers can add new keys
            // while this call iterates.
            lock (_syncGroup)
            {
                groups = _groups.ToArray();
            }

            // Every batch ever created is visited, not only those filled by this call, so
            // documents added by a concurrent caller may be written here.
            Parallel.ForEach(groups, group =>
                                      {
                                          var obj = TryGet(_folderName, group.Key, true);
                                          // The batch returns the documents to write; a null or
                                          // empty result means nothing is saved for that shard.
                                          var value = group.Value.Get(1);

                                          if (value?.Count > 0) obj.Save(value);
                                      });
        }

        private void FastSave(IndexDocument[] items)
        {
            _concurrentQueue.Enqueue(new ThreadShardInfo {Documents = items, ThreadId = Thread.CurrentThread.ManagedThreadId});

            var writeGroup = new Dictionary<string, List<IndexDocument>>(16);
            var convertId = new List<int>();


            var t = 0;
            while (!_concurrentQueue.IsEmpty && (_concurrentQueue.Count < 5 || t > 5))
            {
                Thread.Sleep(100);
                t++;
            }


            while (!_concurrentQueue.IsEmpty)
            {
                if (_concurrentQueue.TryDequeue(out var shardInfo))
                {
                    convertId.Add(shardInfo.ThreadId);
                    foreach (var group in shardInfo.Documents.GroupBy(x => x.GetShardIndex(1)))
                    {
                        List<IndexDocument> elements;
                        if (!writeGroup.ContainsKey(group.Key))
                        {
                            elements = new List<IndexDocument>(group);
                            writeGroup.Add(group.Key, elements);
                        }
                        else
                        {
                            elements = writeGroup[group.Key];
                            elements.AddRange(group);
                        }
                    }
                }
            }

            lock (_saveSync)
            {
                if (writeGroup.FastAny())
                {
                    try
                    {
                        Parallel.ForEach(writeGroup, group =>
                                                     {
                                                         TryGet(_folderName, group.Key, true).Save(group.Value.ToArray());
                                                     });
                    }
                    catch (Exception ex)
                    {
                        lock (_lockTreadExSync)
                        {
                            foreach (var i in convertId) _threads[i] = ex;
                        }
                    }
                }
            }

            CheckThreadExceptions();
        }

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
        ///     Получить количество сохраненных документов
        /// </summary>
        /// <returns></returns>
        public long Sequence()
        {
            // Returns the count held by the sequence field as is.
            return _sequence.Count;
        }

        /// <summary>
        ///     Получить размер объекта
        /// </summary>
        /// <returns></returns>
        public long SizeOf()
        {
            // Size is not measured; -1 is always returned.
            return -1;
        }

        /// <summary>
        ///     Поиск
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public TopFieldDocsShard Search(SearchQueryRequest request)
        {
            // ShardResult starts empty, so a call on an index that is not ready returns an empty
            // result with IsReady left unset.
            var result = new TopFieldDocsShard{ ShardResult = new List<TopFieldDocs>()  };
            if (!IsReady) return result;
            result.IsReady = true;

            var sync = new object();

            // At most two shards are searched at once.
            Parallel.ForEach(_indexes, new ParallelOptions {MaxDegreeOfParallelism = 2}, item =>
                                                                                         {
                                                                                             try
                                                                                             {
                                                                                               // Each shard gets its own clone with Size cleared,
                                                                                               // so the size limit of the caller's request is not
                                                                                               // applied per shard.
                                                                                               var    reqClone = request.Clone();
                                                                                               reqClone.Size = null;

                                                                                                 _localLogger?.Debug("Search start:" + item.Key);
                                                                                                 var searchResult = item.Value.Search(reqClone);
                                                                                                 if (searchResult == null) return;
                                                                                                 // Each hit is tagged with the shard key so results
                                                                                                 // can later be traced back to their shard.
                                                                                                 foreach (var topFieldDoc in searchResult.ShardResult) topFieldDoc.Shard = item.Key;
                                                                                                 _localLogger?.Debug("Search end:" + item.Key);

                                                                                                 // List is not thread-safe, so merging from the
                                                                                                 // parallel workers is serialised on a local lock
                                                                                                 // object.
                                                                                                 lock (sync)
                                                                                                 {
                                                                                                     result.ShardResult.AddRange(searchResult.ShardResult);
                                                                                                 }
                                                                                             }
                                                                                             catch (Exception ex)
                                                                                             {
                                                                                                 _localLogger?.Error("Error:" + item.Key,ex);
                                                                                                 // After logging, the exception is rethrown, and
                                                                                                 // Parallel.ForEach surfaces it to the caller wrapped
                                                                                                 // in an AggregateException.
                                                                                                 throw;
                                                                                             }
                                                                                         });

            return result;
        }

        /// <summary>
        ///     Экспорт
        /// </summary>
        /// <param name="stream"></param>
        /// <exception cref="NotImplementedException"></exception>
        public void Export(Stream stream)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Импорт
        /// </summary>
        /// <param name="stream"></param>
        /// <exception cref="NotImplementedException"></exception>
        public void Import(Stream stream)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Записать изменения на диск
        /// </summary>
        public void Flush()
        {
            // Same flush as Clear uses: it runs only in the Ready state and resets the
            // modification timestamp.
            SyncIndexLocal(true);
        }

        /// <summary>
        ///     Копирование в другой индекс
        /// </summary>
        /// <param name="documentIndex"></param>
        public void CopyTo(IDocumentIndex documentIndex)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Поток
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="type"></param>
        public void Stream(Stream stream, string type)
        {
            throw new NotImplementedException();
        }
    }
}
