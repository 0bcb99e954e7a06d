/*
 * Keeps one search engine per index name, keyed by the upper-invariant name so lookups ignore
 * case, and opens every index folder found under the configured folder at construction. GetIndex
 * picks the document index type from the folder's contents and the settings. When the segment
 * format is configured, legacy indexes found at startup are marked as converting; the first
 * Create, IsConverting or initialising Get on such a name starts a background conversion and
 * throws IndexConvertingException until it ends. Two repeaters run a memory check and an
 * idle-close pass. Searches resolve engines by exact name or trailing-star prefix and merge their
 * pages. The _sync lock guards the registry and the conversion sets.
 */
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Exceptions;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.MemoryControllers;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Documents;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Interfaces;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using System.IO;
using Bralanor.Search.Core.Indexes.Segments;

namespace Bralanor.Search.Core
{
    /// <inheritdoc />
    public sealed class SearchServiceManager : ISearchServiceManager
    {
        /// <inheritdoc />
        public string Folder { get; }
        private readonly IMorphology _morphology;
        private readonly ITermRepository _termRepository;
        private readonly ISearchServiceManagerSettings _settings;
        private readonly IWordSelector _wordSelector;
        private readonly ILocalLogger _localLogger;
        /// <summary>
        /// Falls back to IndexFormat.Segment when the settings object does not implement
        /// IIndexFormatSettings.
        /// </summary>
        private readonly IndexFormat _indexFormat;
        private readonly List<string> _segmentPositionFields;
        private readonly bool _segmentBuildSnapshot;
        private readonly bool _openLegacyBackups;
        /// <summary>
        /// Created only by PrepareConversion, so it stays null unless the format is Segment;
        /// BeginConvert returns at once while it is null.
        /// </summary>
        private LegacyIndexConverter _converter;
        /// <summary>
        /// Upper-cased names of legacy indexes waiting for or undergoing conversion. While a name
        /// is here, Create, Get with init and Drop throw IndexConvertingException for it.
        /// </summary>
        private readonly HashSet<string> _converting = new HashSet<string>();
        /// <summary>
        /// Latest (done, total) reported by the converter for each key; GetInfo reads it and the
        /// conversion task removes it when it finishes.
        /// </summary>
        private readonly ConcurrentDictionary<string, (long done, long total)> _convertProgress =
            new ConcurrentDictionary<string, (long, long)>();
        private List<(string path, string name)> _pendingConversions = new List<(string, string)>();
        /// <summary>
        /// Maps an upper-cased key to the parent folder and the original-case name, which
        /// BeginConvert needs to call the converter.
        /// </summary>
        private readonly Dictionary<string, (string parent, string name)> _pending =
            new Dictionary<string, (string, string)>();
        /// <summary>
        /// Keys whose background task has started; HashSet.Add returning false is what stops a
        /// second task for the same key.
        /// </summary>
        private readonly HashSet<string> _conversionStarted = new HashSet<string>();
        private readonly DisallowConcurrentModeRepeater _repeater;
        private readonly DisallowConcurrentModeRepeater _repeaterClose;
        /// <summary>
        /// Registry of opened engines; every key is upper-invariant, both when added here and when
        /// looked up.
        /// </summary>
        private readonly Dictionary<string, ISearchServiceEngine> _dictionaryName;
        private ISearchServiceEngine _inMemoryService;
        /// <summary>
        /// One memory index shared by the single in-memory engine; CreateInMemory closes and reuses
        /// it rather than replacing it.
        /// </summary>
        private MemoryDocumentIndex _memoryDocumentIndex;
        private readonly object _sync = new object();
        private readonly object _syncMemory = new object();
        /// <summary>
        /// Time the in-memory index was last started or recycled. CreateInMemory recycles it once
        /// it is more than an hour old, and GetServices routes unnamed requests whose start
        /// timestamp is at or after it to the in-memory engine.
        /// </summary>
        private DateTime _dateTimeStart = DateTime.UtcNow;

        public SearchServiceManager(
            IMorphology morphology,
            ITermRepository termRepository,
            ISearchServiceManagerSettings settings,
            IWordSelector wordSelector,
            ILocalLogger localLogger)
        {
            _morphology = morphology;
            _termRepository = termRepository;
            _settings = settings;
            _wordSelector = wordSelector;
            _localLogger = localLogger;
            // new TimeSpan() is a zero span; the second argument is the configured interval for
            // the memory check.
            _repeater = new DisallowConcurrentModeRepeater(new TimeSpan(), _settings.ClearMemoryInterval);
            _repeaterClose = new DisallowConcurrentModeRepeater(new TimeSpan(), _settings.CloseIndexInterval);
            Folder = _settings.IndexFolder;
            var indexFormatSettings = settings as IIndexFormatSettings;
            _indexFormat              = indexFormatSettings != null ? indexFormatSettings.IndexFormat : IndexFormat.Segment;
            _segmentPositionFields = indexFormatSettings?.SegmentPositionFields?.ToList() ?? new List<string>();
            _segmentBuildSnapshot = indexFormatSettings != null && indexFormatSettings.BuildTermSnapshot;
            _openLegacyBackups = indexFormatSettings != null && indexFormatSettings.OpenLegacyBackups;
            _dictionaryName = new Dictionary<string, ISearchServiceEngine>();

            // Runs before the folder scan below, so legacy folders are already in _converting and
            // the loop skips them instead of opening them in the old format.
            if (_indexFormat == IndexFormat.Segment)
            {
                PrepareConversion();
            }

            // A shard repository (ShardCount > 0) looks for Meta.sinfo, otherwise Meta.info;
            // folders with Segment.sinfo are always added. The converter's temp folders are
            // dropped, and backup folders are dropped unless backups are configured to open. A
            // folder matching both patterns appears twice, but GetOrAddEngine returns the existing
            // engine for a repeated name.
            var indexDirectoryInfos = (IsShardRepository()
                    ? IndexFolderHelper.GetIndexData(Folder, "Meta.sinfo")
                    : IndexFolderHelper.GetIndexData(Folder, "Meta.info"))
                .Concat(IndexFolderHelper.GetIndexData(Folder, "Segment.sinfo"))
                .Where(x => !LegacyIndexConverter.IsTempFolder(x.Name) &&
                            (_openLegacyBackups || !LegacyIndexConverter.IsBackupFolder(x.Name)))
                .ToList();
            foreach (var info in indexDirectoryInfos)
            {
                if (IsConvertingInternal(info.Name))
                {
                    continue;
                }
                // A failure opening one index is logged and the loop moves on, so one broken
                // folder does not stop the constructor or the other indexes.
                try
                {
                    GetOrAddEngine(info.Path, info.Name);
                }
                catch (Exception exception)
                {
                    _localLogger.Error(exception.Message, exception);
                }
            }

            // Exceptions from the memory check are logged here and not passed out of the
            // repeater's callback.
            _repeater.Start(token =>
            {
                try
                {
                    CheckMemory();
                }
                catch (Exception exception)
                {
                    _localLogger.Error(exception.Message, exception);
                }
            });
            // The idle-close pass is scheduled only when indexes may be closed; CheckMemory checks
            // the same flag before its 75% close pass.
            if (!_settings.NeverCloseIndex)
            {
                _repeaterClose.Start(_ => Close());
            }
        }
        /// <inheritdoc />
        public ISearchServiceEngine Create(string name)
        {
            // IsConverting also starts the pending conversion for this name, so the first call
            // after startup both throws and kicks off the background task.
            if (IsConverting(name))
            {
                throw new IndexConvertingException(name);
            }
            // Runs the memory check before a possibly new index is opened, outside the lock.
            CheckMemory();
            lock (_sync)
            {
                var nameUpper = name.ToUpperInvariant();
                if (_dictionaryName.ContainsKey(nameUpper))
                {
                    var service = _dictionaryName[nameUpper];
                    // IsReady is read and discarded, so any work its getter does on the engine
                    // happens before the engine is handed back.
                    _ = service.IsReady;
                    return service;
                }

                // Path.Combine with one argument returns that path as it is, so the new index is
                // created directly under Folder.
                var folder = Path.Combine(Folder);
                // The upper-cased name is passed on, so the index directory GetIndex combines from
                // it uses the upper-case name.
                var searchService = new SearchServiceEngine(GetIndex(folder, nameUpper));
                _dictionaryName[nameUpper] = searchService;
                _ = searchService.IsReady;
                return searchService;
            }
        }


        /// <inheritdoc />
        public void Drop(string index)
        {
            // Uses the check without side effects, so dropping a converting index does not also
            // start its conversion.
            if (IsConvertingInternal(index))
            {
                throw new IndexConvertingException(index);
            }
            // init false skips the converting check and the IsReady read in Get; a name ending in
            // a star drops every engine whose key has that prefix.
            foreach (var indexService in Get(index, false))
            {
                if (indexService != null)
                {
                    try
                    {
                        lock (_sync)
                        {
                            // Looks the key up by reference because a wildcard Get returns several
                            // engines and the loop has only the engine, not its key.
                            var nameUpper = _dictionaryName.FirstOrDefault(x => ReferenceEquals(x.Value, indexService)).Key;
                            if (nameUpper != null)
                            {
                                _dictionaryName.Remove(nameUpper);
                            }
                        }
                            
                    }
                    finally
                    {
                        // The engine is dropped in finally, so it is dropped even if removing it
                        // from the registry throws.
                        indexService.Drop();
                    }
                }
            }
        }
        /// <inheritdoc />
        public ISearchServiceEngine CreateInMemory()
        {
            // Checked once without the lock and again inside it, so concurrent callers create or
            // recycle the memory index only once. Example: if the index was started 61 minutes
            // ago, the next call closes the existing memory index, keeps the same engine object
            // and resets _dateTimeStart to now.
            if (_inMemoryService == null || _dateTimeStart < DateTime.UtcNow.AddHours(-1))
            {
                lock (_syncMemory)
                {
                    if (_inMemoryService == null || _dateTimeStart < DateTime.UtcNow.AddHours(-1))
                    {
                        if (_memoryDocumentIndex == null)
                        {
                            _memoryDocumentIndex = new MemoryDocumentIndex(_morphology, _wordSelector);
                        }
                        else
                        {
                            _memoryDocumentIndex.Close();
                        }

                        // The engine wraps the same _memoryDocumentIndex object, so it is built
                        // only once and callers keep getting the same reference after a recycle.
                        if (_inMemoryService == null)
                    {
                        _inMemoryService = new SearchServiceEngine(_memoryDocumentIndex);
                    }

                    _dateTimeStart = DateTime.UtcNow;
                    }
                }
            }

            return _inMemoryService;
        }

        /// <summary>
        /// Choices are checked in order. An existing segment-shard folder always opens as one,
        /// whatever the configured format. With the Segment format, any folder that is not a legacy
        /// index, including a new name, becomes a segment shard index. Otherwise ShardCount &gt; 0
        /// gives a ShardDocumentIndex, and anything else a DiskDocumentIndex.
        /// </summary>
        private IDocumentIndex GetIndex(string folder, string name)
        {
            var directoryPath = Path.Combine(folder, name);
            if (SegmentShardDocumentIndex.IsSegmentShardIndex(directoryPath))
            {
                return new SegmentShardDocumentIndex(
                    new ShardSettings(folder, name, GetSegmentShardSize()),
                    _morphology,
                    _wordSelector,
                    CreateSegmentSettings());
            }

            if (_indexFormat == IndexFormat.Segment && !LegacyIndexConverter.IsLegacyIndex(directoryPath))
            {
                return new SegmentShardDocumentIndex(
                    new ShardSettings(folder, name, GetSegmentShardSize()),
                    _morphology,
                    _wordSelector,
                    CreateSegmentSettings());
            }

            if (IsShardRepository())
            {
                // Only two sizes exist: ShardCount 20 gives Sixteen, while 8 or 15 give One.
                ShardSize shardSize = ShardSize.One;
                if (_settings.ShardCount > 15)
                {
                    shardSize = ShardSize.Sixteen;
                }
                return new ShardDocumentIndex(new ShardSettings(folder, name, shardSize), _morphology, _wordSelector,
                    _localLogger, () => MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory) > _settings.PercentMemoryUsage);
            }
            return new DiskDocumentIndex(folder, name, _morphology, _wordSelector, _localLogger);
        }

        private ShardSize GetSegmentShardSize()
        {
            // Same rule as the shard branch of GetIndex: ShardCount above 15 gives Sixteen,
            // anything else One.
            return _settings.ShardCount > 15 ? ShardSize.Sixteen : ShardSize.One;
        }

        /// <summary>
        /// The position fields are copied into a new list for each call, so indexes do not share
        /// one list object.
        /// </summary>
        private SegmentIndexSettings CreateSegmentSettings()
        {
            return new SegmentIndexSettings
            {
                PositionFields = new List<string>(_segmentPositionFields),
                BuildTermSnapshot = _segmentBuildSnapshot,
                Logger = _localLogger
            };
        }

        /// <summary>
        /// FinishInterrupted runs first, so FindLegacyIndexes scans the folder after whatever it
        /// does with interrupted conversions. Every legacy index found goes into both _converting
        /// and _pending under its upper-cased name.
        /// </summary>
        private void PrepareConversion()
        {
            _converter = new LegacyIndexConverter(_morphology, _wordSelector, _localLogger,
                GetSegmentShardSize(), CreateSegmentSettings());
            _converter.FinishInterrupted(Folder);
            _pendingConversions = LegacyIndexConverter.FindLegacyIndexes(Folder);
            lock (_sync)
            {
                foreach (var pair in _pendingConversions)
                {
                    var key = pair.name.ToUpperInvariant();
                    _converting.Add(key);
                    _pending[key] = (pair.path, pair.name);
                }
            }
        }

        /// <summary>
        /// Three checks under _sync must pass: the key is still converting, it has a pending entry,
        /// and no task has started for it. Concurrent callers for one name therefore start at most
        /// one task, and a name with no pending entry is never converted here.
        /// </summary>
        private void BeginConvert(string name)
        {
            if (_converter == null || string.IsNullOrEmpty(name))
            {
                return;
            }
            var key = name.ToUpperInvariant();
            (string parent, string name) pending;
            lock (_sync)
            {
                if (!_converting.Contains(key))
                {
                    return;
                }
                if (!_pending.TryGetValue(key, out pending))
                {
                    return;
                }
                if (!_conversionStarted.Add(key))
                {
                    return;
                }
            }
            // The conversion runs off the caller's thread; requests for the name keep throwing
            // IndexConvertingException until the finally block below removes the key.
            Task.Run(() =>
            {
                var parent = pending.parent;
                var indexName = pending.name;
                try
                {
                    // The progress callback overwrites the entry each time, so GetInfo always sees
                    // the latest pair.
                    _converter.Convert(parent, indexName, (done, total) => _convertProgress[key] = (done, total));
                }
                catch (Exception exception)
                {
                    _localLogger?.Error("Index " + indexName + " is not converted to the segment format: " + exception.Message,
                        exception);
                }
                // The engine is opened even when the conversion threw; GetIndex then picks the
                // index type from whatever the folder holds at that point.
                try
                {
                    GetOrAddEngine(parent, indexName);
                    OpenLegacyBackup(parent, indexName);
                }
                catch (Exception exception)
                {
                    _localLogger?.Error("Index " + indexName + " is not opened after the conversion: " + exception.Message,
                        exception);
                }
                finally
                {
                    // Removing the key lets later requests reach the engine. The _pending entry
                    // stays, but BeginConvert returns at the _converting check before reading it.
                    lock (_sync)
                    {
                        _converting.Remove(key);
                        _conversionStarted.Remove(key);
                    }
                    (long done, long total) progress;
                    _convertProgress.TryRemove(key, out progress);
                }
            });
        }

        /// <inheritdoc />
        public bool IsConverting(string name)
        {
            if (!IsConvertingInternal(name))
            {
                return false;
            }
            BeginConvert(name);
            return true;
        }

        private bool IsConvertingInternal(string name)
        {
            // Null or empty names are never converting; the check only reads _converting under
            // _sync and starts nothing.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            var key = name.ToUpperInvariant();
            lock (_sync)
            {
                return _converting.Contains(key);
            }
        }

        /// <summary>
        /// Opens the backup left beside a converted index, named the index name plus ".legacy-bak"
        /// in the same parent folder, as a separate engine under that upper-cased name. It does
        /// nothing unless backups are configured to open, and a failure is only logged.
        /// </summary>
        private void OpenLegacyBackup(string parent, string name)
        {
            if (!_openLegacyBackups)
            {
                return;
            }
            var backupName = name + ".legacy-bak";
            if (!Directory.Exists(Path.Combine(parent, backupName)))
            {
                return;
            }
            try
            {
                GetOrAddEngine(parent, backupName);
            }
            catch (Exception exception)
            {
                _localLogger?.Error("Legacy backup " + backupName + " is not opened: " + exception.Message, exception);
            }
        }

        private bool IsShardRepository()
        {
            return _settings.ShardCount > 0;
        }

        /// <summary>
        /// Same registration as Create, but with no converting check, no memory check and no
        /// IsReady read; it is used at startup and after a conversion.
        /// </summary>
        private ISearchServiceEngine GetOrAddEngine(string folder, string name)
        {
            lock (_sync)
            {
                var nameUpper = name.ToUpperInvariant();
                if (_dictionaryName.ContainsKey(nameUpper))
                {
                    return _dictionaryName[nameUpper];
                }
                var searchService = new SearchServiceEngine(GetIndex(folder, nameUpper));
                _dictionaryName[nameUpper] = searchService;
                return searchService;
            }
        }

        /// <inheritdoc />
        public List<ISearchServiceEngine> Get(string name, bool init = true)
        {
            // A null or empty name returns null, not an empty list.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var nameUpper = name.ToUpperInvariant();

            // Wildcard names and init false skip the converting check, so they neither throw nor
            // start a conversion.
            if (init && !name.EndsWith("*") && IsConverting(name))
            {
                throw new IndexConvertingException(name);
            }

            if (name.EndsWith("*"))
            {
                // Replace removes every star, not only the trailing one. Example: "log*" becomes
                // "LOG" and matches keys LOG and LOGS. Wildcard results skip the IsReady read even
                // when init is true.
                var forSearch = nameUpper.Replace("*", "");
                lock (_sync)
                {
                    return _dictionaryName.Where(x => x.Key.StartsWith(forSearch)).Select(x => x.Value).ToList();
                }
            }
            ISearchServiceEngine service;
            bool found;
            lock (_sync)
            {
                found = _dictionaryName.TryGetValue(nameUpper, out service);
            }
            if (found)
            {
                if (init)
                {
                    _ = service.IsReady;
                }
                // An exact match gives a one-item list and no match an empty list.
                return new List<ISearchServiceEngine>(1) {service};
            }
            
            return new List<ISearchServiceEngine>(0);
        }

        /// <inheritdoc />
        public void Delete(DeleteDocumentRequest request)
        {
            // Ids are deleted in every engine the name resolves to, so a wildcard name deletes in
            // each matching index.
            var services = Get(request.IndexName, true);
            if (!services.FastAny())
            {
                throw new InvalidOperationException("Index not found " + request.IndexName);
            }
            foreach (var service in services)
            {
                service.DeleteDocuments(request.Ids);
            }
        }
        /// <inheritdoc />
        public SearchResult Get(GetDocumentRequest request)
        {
            // Only the first engine is used: the loop returns on its first pass. TotalHits and
            // ScoreDocs are set to the number of requested ids, whatever number of documents comes
            // back.
            var services = Get(request.IndexName, true);
            if (!services.FastAny())
            {
                throw new InvalidOperationException("Index not found " + request.IndexName);
            }
            foreach (var service in services)
            {
                 var documents = service.GetDocuments(request.Ids);
                return new SearchResult
                {
                    IsReady = service.IsReady,
                    TotalHits = request.Ids.Count,
                    ScoreDocs = request.Ids.Count,
                    Documents = documents
                };
            }
            return new SearchResult();
        }
        /// <summary>
        /// Tiers by percent of memory used. With PercentMemoryUsage 40: at 45% a gen-2 optimized GC
        /// runs, at 55% a forced one, and at 65% every ready engine is cleared and then a forced GC
        /// runs. The 75% and 99% passes below do not depend on the configured threshold.
        /// </summary>
        private void CheckMemory()
        {
            var percentMemoryUsage = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
            if (percentMemoryUsage > _settings.PercentMemoryUsage)
            {
                if (percentMemoryUsage > 60)
                {
                    _localLogger.Info($"Percent of usage:{percentMemoryUsage}");
                    Clear();
                    GC.Collect(2, GCCollectionMode.Forced);
                }
                else
                {
                    GC.Collect(2, percentMemoryUsage > 50 ? GCCollectionMode.Forced : GCCollectionMode.Optimized);
                }
               
            }

            if (percentMemoryUsage > 75 && !_settings.NeverCloseIndex)
            {
                _localLogger.Info($"Close Percent of usage:{percentMemoryUsage}");
                // Engines are ordered by last use, newest first, and Skip(10) keeps the ten most
                // recently used open while the other Ready ones are closed.
                foreach (var service in SnapshotEngines().Select(x => x.Value).OrderByDescending(x => x.GetLastUsage()).Skip(10))
                {
                    if (service.State == IndexState.Ready)
                    {
                        service.Close();
                    }
                }
                GC.Collect(1, GCCollectionMode.Optimized);
                GC.Collect(2, GCCollectionMode.Forced);
            }

            // This pass closes engines even when NeverCloseIndex is set, and it logs an error
            // after collecting.
            if (percentMemoryUsage >= 99)
            {
                foreach (var service in SnapshotEngines().Select(x => x.Value).OrderByDescending(x => x.GetLastUsage()).Skip(10))
                {
                    if (service.State == IndexState.Ready)
                    {
                        service.Close();
                    }
                }
                GC.Collect(2, GCCollectionMode.Forced);
                GC.Collect(1, GCCollectionMode.Optimized);
                _localLogger.Error($"Not enough memory:{percentMemoryUsage}");
            }
        }
        private readonly object _lockGC=new object();
        /// <summary>
        /// Set while one thread runs the collection in CheckCanSearch; other callers that see it
        /// skip straight to the re-check instead of queueing on the lock.
        /// </summary>
        private bool isGcLocked = false;

        /// <summary>
        /// Over the threshold, one thread runs a gen-2 GC and clears all ready engines if usage is
        /// still above 75%. Then every caller measures again and throws if usage is still over the
        /// threshold, which stops the search before any engine is queried.
        /// </summary>
        private void CheckCanSearch()
        {
            var percentUsed = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
            var percentMemoryUsage = _settings.PercentMemoryUsage;
            if (percentUsed > percentMemoryUsage)
            {
                if (!isGcLocked)
                {
                    lock (_lockGC)
                    {
                        isGcLocked = true;
                        GC.Collect(2, percentUsed > 50 ? GCCollectionMode.Forced : GCCollectionMode.Optimized);
                        percentUsed = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
                        if (percentUsed > 75)
                        {
                            Clear();
                        }
                        isGcLocked = false;
                    }
                }
                percentUsed = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
                if (percentUsed > percentMemoryUsage)
                {
                    throw new InvalidOperationException($"Can not search, not enough memory, totalMemory {percentUsed} Mb" );
                }

            }
        }

        /// <summary>
        /// Closes engines idle longer than IndexLiveInterval minutes, skipping busy ones and those
        /// whose state is not past Opening. Example: with an interval of 30, an engine last used 45
        /// minutes ago is cleared and then closed. One forced GC follows, only if something was
        /// closed.
        /// </summary>
        private void Close()
        {
            var clear = false;
            foreach (var service in SnapshotEngines().Select(x => x.Value))
            {
                if (!service.IsBusy && service.State > IndexState.Opening)
                {
                    if (service.GetLastUsage() < DateTime.UtcNow.AddMinutes(-_settings.IndexLiveInterval))
                    {
                        service.Clear();
                        service.Close();
                        clear = true;
                    }
                }
                    
            }

            if (clear)
            {
                GC.Collect(2, GCCollectionMode.Forced);
            }
        }
        /// <summary>
        /// Copies the registry under _sync, so callers can iterate, sort or close engines without
        /// holding the lock and without the enumeration failing when an engine is added
        /// concurrently.
        /// </summary>
        private KeyValuePair<string, ISearchServiceEngine>[] SnapshotEngines()
        {
            lock (_sync)
            {
                return _dictionaryName.ToArray();
            }
        }

        /// <inheritdoc />
        public void Clear()
        {
            // Runs in parallel over the snapshot; each engine whose index is Ready is flushed and
            // then cleared, and engines in any other state are left alone.
            Parallel.ForEach(SnapshotEngines(), d =>
            {
                var value = d.Value;
                if (value.DocumentIndex.IndexState == IndexState.Ready)
                {
                    _localLogger.Info("Clear index " + d.Key);
                    value.Flush();
                    value.Clear();
                }
                   
            });
        }
        
        /// <inheritdoc />
        public object GetInfo()
        {
            // The in-memory engine's info comes first, then each registered engine's, then one
            // entry per converting name.
            var list = new List<object>();
            if (_inMemoryService != null)
            {
                list.Add(_inMemoryService.GetInfo());
            }

            using (new TimingLog(_localLogger, "disk index get info"))
            {
                foreach (var names in _dictionaryName)
                {
                    list.Add(names.Value.GetInfo());
                }
            }

            List<string> converting;
            lock (_sync)
            {
                converting = _converting.ToList();
            }
            foreach (var name in converting)
            {
                (long done, long total) progress;
                // A name with no progress yet is missing from the dictionary and leaves the pair
                // at (0, 0), which shows as 0%. Example: done 250 of total 1000 gives 25.
                _convertProgress.TryGetValue(name, out progress);
                var percent = progress.total > 0 ? (int)(progress.done * 100 / progress.total) : 0;
                list.Add(new
                {
                    Key = name,
                    IsLive = false,
                    State = "Converting",
                    ConvertPercent = percent,
                    ConvertDone = progress.done,
                    ConvertTotal = progress.total
                });
            }
            return list;
        }

        /// <summary>
        /// Merges id-only results across engines as one page. If any engine is not ready, it
        /// returns at once with only ReadyIndexes counted.
        /// </summary>
        private SearchResult MapSearchIdsToResponse(SearchDocumentRequest data, IEnumerable<ISearchServiceEngine> services)
        {
            var response = new SearchResult();
            var offset = data.Offset;
            var count = data.Count == 0 ? 100 : data.Count;
            var totalScoreCount = 0;
            var scoreCount = new List<string>();
            var ready = true;
            var enumerable = services as ISearchServiceEngine[] ?? services.ToArray();
            foreach (var service in enumerable)
            {
                if (!service.IsReady)
                {
                    ready = false;
                }
                else
                {
                    response.ReadyIndexes++;
                }
            }

            if (!ready)
            {
                return response;
            }
            foreach (var searchService in enumerable)
            {
                    // Дальше опрашивать остальные индексы, когда текущий ещё не готов, смысла нет -
                    // ответ всё равно придётся вернуть как не готовый, и запрос лучше перевыпустить позже
                    if (!searchService.IsReady)
                    {
                        break;
                    }
                    ready = searchService.IsReady;
                    var searchMapRequest = GetMapNetRequest(data, searchService);
                    response.Request = searchMapRequest;
                    var searchResultPage = searchService.Search(searchMapRequest);
                    if (searchResultPage != null && searchResultPage.Documents.FastAny())
                    {
                        totalScoreCount += searchResultPage.Documents.Count;
                        var tempCount = response.Documents.Count;
                        // Offset and count carry over between engines. Example: Offset 5, Count
                        // 10, engine A returns 8 hits, so 3 are added, count becomes 7 and offset
                        // becomes 0 (5 − 8 clamped). Engine B returns 12 hits, 7 are added, count
                        // reaches 0 and the loop stops.
                        foreach (var document in searchResultPage.Documents.Skip(offset).Take(count))
                        {
                            response.Documents.Add(document);
                        }
                        count = count - response.Documents.Count + tempCount;
                        offset -= searchResultPage.Documents.Count;
                        offset = offset > 0 ? offset : 0;
                        if (count <= 0)
                        {
                            break;
                        }
                    }

                    // TotalHits, ScoreDocs and IsReady are set at the end of each pass that does
                    // not break out above.
                    response.TotalHits = totalScoreCount;
                    response.ScoreDocs = response.Documents.Count;
                    response.IsReady = ready;
            }
            return response;
        }
        /// <inheritdoc />
        public SearchResult Search(SearchDocumentRequest request)
        {
            {
                // The memory check runs first; GetServices then runs CheckCanSearch and may throw
                // for low memory, a converting index or no index found.
                CheckMemory();
                SearchResult response;
                List<ISearchServiceEngine> services = GetServices(request);
                // Short requests merge ids with the carried offset; full requests use
                // MapSearchToResponse, which also returns highlights, score and terms.
                if (request.IsShort)
                {
                    response = MapSearchIdsToResponse(request, services);
                    return response;
                }
                response = MapSearchToResponse(request, services);
                
                return response;
            }
        }
        
        /// <summary>
        /// Full results. As in the id merge, any engine that is not ready returns early with only
        /// ReadyIndexes counted. Each engine skips the whole data.Offset, and Highlights, Score and
        /// Terms come from the last engine that returned hits.
        /// </summary>
        private SearchResult MapSearchToResponse(SearchDocumentRequest data, IEnumerable<ISearchServiceEngine> services)
        {
            var response = new SearchResult {Documents = new List<IndexDocument>()};
            var totalScoreCount = 0;
            var scoreCount = 0;
            var count = data.Count == 0 ? 100 : data.Count;
            var ready = true;
            var enumerable = services as ISearchServiceEngine[] ?? services.ToArray();
            foreach (var service in enumerable)
            {
                if (!service.IsReady)
                {
                    ready = false;
                }
                else
                {
                    response.ReadyIndexes++;
                }
            }

            if (!ready)
            {
                return response;
            }
            foreach (var pair in enumerable)
            {
                    // Дальше опрашивать остальные индексы, когда текущий ещё не готов, смысла нет -
                    // ответ всё равно придётся вернуть как не готовый, и запрос лучше перевыпустить позже
                    if (!pair.IsReady)
                    {
                        break;
                    }
                    ready = pair.IsReady;
                    var searchMapRequest = GetMapNetRequest(data, pair);
                    response.Request = searchMapRequest;
                    var search = pair.Search(searchMapRequest);
                    if (search != null)
                    {
                        if (search.Documents.FastAny())
                        {
                            foreach (var document in search.Documents.Skip(data.Offset).Take(count))
                            {
                                response.Documents.Add(document);
                            }

                            response.Highlights = search.Highlights;
                            response.Score = search.Score;
                            response.Terms = search.Terms;
                            totalScoreCount += search.Documents.Count;
                        }

                        if (search.Documents != null)
                        {
                            scoreCount += search.Documents.Count;
                        }
                    }

                    // The stop test compares count with scoreCount, the raw hit total over the
                    // engines so far. Example: Count 10 with engines returning 6 and then 7 hits
                    // stops after the second, since 13 ≥ 10.
                    if (count <= scoreCount)
                    {
                        break;
                    }
            }
            response.TotalHits = totalScoreCount;
            response.ScoreDocs = scoreCount;
            response.IsReady = ready;
            return response;
        }
        /// <summary>
        /// A named lookup wins. When it finds nothing, the first two engines in key order are
        /// taken, unless the start timestamp is at or after _dateTimeStart, in which case the
        /// in-memory engine replaces them. A missing or future timestamp becomes now, which sends
        /// such requests to the in-memory engine.
        /// </summary>
        private List<ISearchServiceEngine> GetServices(SearchDocumentRequest data)
        {
            CheckCanSearch();
            var getServices = new List<ISearchServiceEngine>();
            var services = Get(data.IndexName);
            var startTimestamp = data.StartTimestamp ?? DateTime.UtcNow;
            if (startTimestamp > DateTime.UtcNow)
            {
                startTimestamp = DateTime.UtcNow;
            }
            if (services.FastAny())
            {
                getServices.AddRange(services);
            }
            else
            {
                getServices = _dictionaryName.OrderBy(s=>s.Key).Select(x => x.Value).Take(2).ToList();
                if (startTimestamp >= _dateTimeStart)
                {
                    getServices.Clear();
                    getServices.Add(CreateInMemory());
                }
            }

            foreach (var getService in getServices)
            {
                // IsReady is read on each chosen engine before the list is returned.
                _ = getService.IsReady;
            }

            if (!getServices.FastAny())
            {
                var timeSearch = startTimestamp.ToString();
                // The message shows the index name, or the start timestamp when no name was given.
                throw new InvalidOperationException($"Index not found for {(data.IndexName ?? timeSearch)}");
            }
            return getServices;
        }
        private SearchQueryRequest GetMapNetRequest(SearchDocumentRequest data, ISearchServiceEngine searchService)
        {
            var query = new BooleanQuery();

            // Each engine parses the query itself, and the parsed query is wrapped as a MUST
            // clause of a new BooleanQuery.
            BooleanQuery subquery = searchService.Parse(data.Query, data.Field);
            query.Add(subquery, Occur.MUST);

            // A Count of 0 means 100. Example: Offset 20 with Count 0 asks each engine for 120
            // hits.
            var size = data.Count;
            if (size == 0)
            {
                size = 100;
            }
            // Each index returns its hits from the first, up to Offset + Count; the callers skip
            // the Offset.
            var request = new SearchQueryRequest
            {
                Field = data.Field,
                Query = query,
                Size = data.Offset + size,
                Offset = 0,
                Fields = data.Fields,
                Ids = data.Ids,
                StartTimestamp = data.StartTimestamp,
                EndTimestamp = data.EndTimestamp,
                StartPublish = data.StartPublish,
                EndPublish = data.EndPublish,
                Order = data.Order.GetValueOrDefault(),
                OrderField = data.OrderField,
                IsShort = true,
                ShowHighlight = !data.IsShort,
                TotalHitsLimit = data.TotalHitsLimit
            };
            return request;
        }
        
        private void Resize()
        {
        }


    }
}
