/*
 * Keeps one search engine per named index and routes document lookups, deletes and searches to
 * them, with a separate in-memory engine that is renewed every hour. Engines live in a dictionary
 * keyed by the upper-case name; it is filled from index metadata found in the index folder at
 * construction and extended on demand by Create. Two background repeaters run alongside callers:
 * one watches memory use and clears, closes or garbage-collects engines under pressure, the other
 * closes engines idle longer than the live interval. Searches check memory first, pick engines by
 * name or by start time, and merge each engine's hits into one paged result.
 */
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.MemoryControllers;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Bralanor.Search.Core
{
    /// <summary>
    /// Owns every engine it creates; callers receive shared engine instances, while the lists that
    /// hold them are built fresh for each call.
    /// </summary>
    public sealed class SearchServiceManager : ISearchServiceManager
    {
        private readonly IMorphology _morphology;
        private readonly ITermRepository _termRepository;
        private readonly ISearchServiceManagerSettings _settings;
        private readonly IWordSelector _wordSelector;
        private readonly ILocalLogger _localLogger;
        /// <summary>
        /// Drives the periodic CheckMemory pass at the ClearMemoryInterval from settings.
        /// </summary>
        private readonly DisallowConcurrentModeRepeater _repeater;
        /// <summary>
        /// Drives the periodic idle-engine Close pass at the CloseIndexInterval; it is started only
        /// when NeverCloseIndex is false.
        /// </summary>
        private readonly DisallowConcurrentModeRepeater _repeaterClose;
        public string Folder { get; }
        /// <summary>
        /// Guards _dictionaryName for Create, Drop, GetOrAddEngine, Get and SnapshotEngines.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _syncMemory = new object();
        /// <summary>
        /// Start of the current in-memory window; GetServices routes requests whose start time is
        /// at or after it to the in-memory engine, and CreateInMemory resets it once it is an hour
        /// old.
        /// </summary>
        private DateTime _dateTimeStart = DateTime.UtcNow;
        /// <summary>
        /// Keys are index names upper-cased with the invariant culture, so "news" and "NEWS" share
        /// one engine.
        /// </summary>
        private readonly Dictionary<string, ISearchServiceEngine> _dictionaryName;
        private ISearchServiceEngine _inMemoryService;
        private MemoryDocumentIndex _memoryDocumentIndex;
        private readonly object _lockGC = new object();
        /// <summary>
        /// Set while one thread runs the collection in CheckCanSearch; other threads that see it
        /// set skip the collection and go straight to the final memory check.
        /// </summary>
        private bool isGcLocked = false;

        public SearchServiceManager(IMorphology morphology, ITermRepository termRepository, ISearchServiceManagerSettings settings, IWordSelector wordSelector, ILocalLogger localLogger)
        {
            _morphology = morphology;
            _termRepository = termRepository;
            _settings = settings;
            _wordSelector = wordSelector;
            _localLogger = localLogger;
            _repeater = new DisallowConcurrentModeRepeater(default, _settings.ClearMemoryInterval);
            _repeaterClose = new DisallowConcurrentModeRepeater(default, _settings.CloseIndexInterval);
            Folder = _settings.IndexFolder;
            _dictionaryName = new Dictionary<string, ISearchServiceEngine>();
            // A positive ShardCount switches both the metadata file looked for (Meta.sinfo instead
            // of Meta.info) and, in GetIndex, the index type, so the two must agree for stored
            // indexes to reopen.
            var indexes = IsShardRepository() ? IndexFolderHelper.GetIndexData(Folder, "Meta.sinfo") : IndexFolderHelper.GetIndexData(Folder, "Meta.info");
            foreach (var info in indexes)
            {
                // A failure to open one stored index is logged and skipped, so the rest still load
                // and the constructor does not throw for it.
                try
                {
                    var folder = info.Path;
                    GetOrAddEngine(folder, info.Name);
                }
                catch (Exception e)
                {
                    _localLogger.Error(e.Message, e);
                }
            }
            // Exceptions from the periodic memory check are caught and logged here, so a failed
            // pass does not reach the repeater.
            _repeater.Start(token =>
            {
                try
                {
                    CheckMemory();
                }
                catch (Exception e)
                {
                    _localLogger.Error(e.Message, e);
                }
            });
            if (!_settings.NeverCloseIndex)
            {
                _repeaterClose.Start(token =>
                {
                    Close();
                });
            }
        }

        public ISearchServiceEngine Create(string name)
        {
            // The memory check runs before _sync is taken, so it may clear or close engines before
            // the lookup.
            CheckMemory();
            lock (_sync)
            {
                var nameToUpper = name.ToUpperInvariant();
                if (_dictionaryName.ContainsKey(nameToUpper))
                {
                    var value = _dictionaryName[nameToUpper];
                    var _ = value.IsReady;
                    return value;
                }
                // Path.Combine with a single element yields Folder itself, so engines made here
                // live directly in the index folder, whereas stored ones use the path read from
                // their metadata.
                var folder = Path.Combine(new string[] { Folder });
                var index = GetIndex(folder, nameToUpper);
                var searchService = new SearchServiceEngine(index);
                // The name is added under _sync before IsReady is read, so a second Create for the
                // same name returns this engine rather than building another.
                _dictionaryName[nameToUpper] = searchService; //add engine
                {
                    var _ = searchService.IsReady;
                }
                return searchService;
            }
        }

        public void Drop(string index)
        {
            // Get is called with init false so IsReady is not read on engines about to be dropped;
            // a name ending in "*" drops every engine whose key starts with the prefix.
            foreach (var service in Get(index, false))
            {
                if (service != null)
                {
                    try
                    {
                        lock (_sync)
                        {
                            // The key is found by reference equality with the engine, since a
                            // wildcard match does not give the exact key.
                            var nameToUpper = _dictionaryName.FirstOrDefault(x => x.Value == service).Key;
                            if (nameToUpper != null && _dictionaryName.ContainsKey(nameToUpper))
                            {
                                _dictionaryName.Remove(nameToUpper);
                            }
                        }
                    }
                    finally
                    {
                        // Dropping the engine sits in finally, so it runs even if removing the
                        // entry from the dictionary throws.
                        service.Drop();
                    }
                }
            }
        }

        public ISearchServiceEngine CreateInMemory()
        {
            // Double-checked: the outer test avoids the lock on most calls, and the inner test
            // stops two threads that both saw an expired window from renewing it twice.
            if ((_inMemoryService == null) || _dateTimeStart < DateTime.UtcNow.AddHours(-1))
            {
                lock (_syncMemory)
                {
                    if ((_inMemoryService == null) || _dateTimeStart < DateTime.UtcNow.AddHours(-1))
                    {
                        if (_memoryDocumentIndex == null)
                        {
                            _memoryDocumentIndex = new MemoryDocumentIndex(_morphology, _wordSelector);
                        }
                        else
                        {
                            // On renewal the existing MemoryDocumentIndex is closed and kept
                            // rather than replaced, and the engine wrapping it is created once, so
                            // callers keep the same engine instance across windows.
                            _memoryDocumentIndex.Close();
                        }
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

        private IDocumentIndex GetIndex(string folder, string name)
        {
            if (IsShardRepository())
            {
                // Only two shard sizes are chosen: a ShardCount of 8 gives One, and 16 or more
                // gives Sixteen.
                var shard = ShardSize.One;
                if (_settings.ShardCount > 15)
                {
                    shard = ShardSize.Sixteen;
                }

                return new ShardDocumentIndex(new ShardSettings(folder, name, shard),
                    _morphology, _wordSelector, _localLogger, () =>
                    {
                        // The callback reports whether memory use is above the configured
                        // percentage, measured when the shard index calls it.
                        return MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory) > _settings.PercentMemoryUsage;
                    });
            }
            else
            {
                return new DiskDocumentIndex(folder, name, _morphology, _wordSelector, _localLogger);
            }
        }


        private bool IsShardRepository()
        {
            return _settings.ShardCount > 0;
        }

        /// <summary>
        /// Same lookup-or-create as Create but with a caller-supplied folder and without reading
        /// IsReady; the constructor uses it for indexes found on disk.
        /// </summary>
        private ISearchServiceEngine GetOrAddEngine(string folder, string name)
        {
            lock (_sync)
            {
                var nameToUpper = name.ToUpperInvariant();
                if (_dictionaryName.ContainsKey(nameToUpper))
                {
                    return _dictionaryName[nameToUpper];
                }

                var index = GetIndex(folder, nameToUpper);
                var searchService = new SearchServiceEngine(index);
                _dictionaryName[nameToUpper] = searchService; //add engine                                                            
                return searchService;
            }
        }

        public List<ISearchServiceEngine> Get(string name, bool init = true)
        {
            // A null or empty name returns null rather than an empty list.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var nameToUpper = name.ToUpperInvariant();
            lock (_sync)
            {
                // The test for "*" uses the original name, but every "*" is then removed from the
                // upper-cased copy, so "logs*" matches keys starting with "LOGS". Wildcard matches
                // never read IsReady.
                if (name.EndsWith("*"))
                {
                    var wildcard = nameToUpper.Replace("*", "");
                    return _dictionaryName.Where(x => x.Key.StartsWith(wildcard)).Select(x => x.Value).ToList();
                }
                if (_dictionaryName.ContainsKey(nameToUpper))
                {
                    var searcher = _dictionaryName[nameToUpper];
                    // Only an exact match reads IsReady when init is true; Drop passes false.
                    if (init)
                    {
                        var _ = searcher.IsReady;
                    }
                    return new List<ISearchServiceEngine>(1) { searcher };
                }
            }
            // A name that matches nothing gives an empty list, unlike a null or empty name.
            return new List<ISearchServiceEngine>(0);
        }

        public void Delete(DeleteDocumentRequest request)
        {
            var services = Get(request.IndexName);
            // Throws when the name matches no engine; with a wildcard, the ids are deleted in
            // every matching engine.
            if (services.FastAny() == false)
            {
                throw new InvalidOperationException($"Index not found {request.IndexName}");
            }
            foreach (var service in services)
            {
                service.DeleteDocuments(request.Ids);
            }
        }

        public SearchResult Get(GetDocumentRequest request)
        {
            var services = Get(request.IndexName);
            if (services.FastAny() == false)
            {
                throw new InvalidOperationException($"Index not found {request.IndexName}");
            }
            // Only the first matching engine is used; the method returns from inside the first
            // loop pass.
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

        private void CheckMemory()
        {
            int percent = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
            // Escalates by percentage: above the configured limit and over 60 it clears every
            // ready engine and forces a full collection; otherwise it collects generation 2,
            // forced above 50 and optimized below. For example, 55 with a limit of 50 gives a
            // forced collection with no clearing.
            if (percent > _settings.PercentMemoryUsage)
            {
                if (percent > 60)
                {
                    _localLogger.Info($"Percent of usage:{percent}");
                    Clear();
                    GC.Collect(2, GCCollectionMode.Forced);
                }
                else
                {
                    GC.Collect(2, percent > 50 ? GCCollectionMode.Forced : GCCollectionMode.Optimized);
                }
            }

            // This step runs whether or not the first block ran: with a limit of 90 and use of 80,
            // nothing is cleared, but Ready engines beyond the ten most recently used are still
            // closed.
            if (percent > 75 && !_settings.NeverCloseIndex)
            {
                _localLogger.Info($"Close Percent of usage:{percent}");
                // Ordering by last use, newest first, then skipping ten keeps the ten most
                // recently used engines open.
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
            // At 99 or more the same closing runs even when NeverCloseIndex is set, and an error
            // is logged.
            if (percent >= 99)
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
                _localLogger.Error($"Not enough memory:{percent}");
            }
        }

        private void CheckCanSearch()
        {
            int percent = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
            int memoryUsage = _settings.PercentMemoryUsage;
            // Collects once under _lockGC, clears all engines if use is still above 75, then
            // measures again and throws if use is still above the configured limit, so a search is
            // refused rather than run short of memory.
            if (percent > memoryUsage)
            {
                if (isGcLocked == false)
                {
                    lock (_lockGC)
                    {
                        isGcLocked = true;
                        GC.Collect(2, percent > 50 ? GCCollectionMode.Forced : GCCollectionMode.Optimized);
                        percent = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
                        if (percent > 75)
                        {
                            Clear();
                        }
                        isGcLocked = false;
                    }
                }
                // Measured again after any collection, including when another thread held the flag
                // and this one skipped the collection.
                percent = MemoryController.GetPercentUsed(_settings.AvailablePhysicalMemory);
                if (percent > memoryUsage)
                {
                    throw new InvalidOperationException($"Can not search, not enough memory, totalMemory {percent} Mb");
                }
            }
        }

        private void Close()
        {
            var needGc = false;
            foreach (var service in _dictionaryName.Values.ToArray())
            {
                // Comparing State with Loading relies on the enum order, so only engines in states
                // declared after Loading are candidates; busy engines are left open.
                if (!service.IsBusy && service.State > IndexState.Loading)
                {
                    // With an IndexLiveInterval of 30, an engine last used 45 minutes ago is
                    // cleared and closed; one used 10 minutes ago is kept.
                    if (service.GetLastUsage() < DateTime.UtcNow.AddMinutes(-_settings.IndexLiveInterval))
                    {
                        service.Clear();
                        service.Close();
                        needGc = true;
                    }
                }
            }
            // A forced collection runs only when at least one engine was closed in this pass.
            if (needGc)
            {
                GC.Collect(2, GCCollectionMode.Forced);
            }
        }


        /// <summary>
        /// Copies the entries under _sync so callers can iterate, and run Parallel.ForEach, without
        /// holding the lock while Create or Drop change the dictionary.
        /// </summary>
        private KeyValuePair<string, ISearchServiceEngine>[] SnapshotEngines()
        {
            lock (_sync)
            {
                return _dictionaryName.ToArray();
            }
        }

        public void Clear()
        {
            // Engines are handled in parallel, and only those whose index is Ready are touched; on
            // each, Flush runs before Clear.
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

        public object GetInfo()
        {
            var list = new List<object>();
            // The in-memory engine, when it exists, is listed first, followed by the named
            // engines.
            if (_inMemoryService != null)
            {
                list.Add(_inMemoryService.GetInfo());
            }
            // The using declaration keeps the timing log open until the method returns, so it
            // covers the loop over the named engines.
            using var log = new TimingLog(_localLogger, "disk index get info", 1000);
            foreach (var d in _dictionaryName)
            {
                list.Add(d.Value.GetInfo());
            }
            return list;
        }

        /// <summary>
        /// Pages ids across engines in dictionary or wildcard order, with the offset and count
        /// running across all of them. No engine is searched unless every engine is ready; in that
        /// case only ReadyIndexes is filled in.
        /// </summary>
        private SearchResult MapSearchIdsToResponse(SearchDocumentRequest data, IEnumerable<ISearchServiceEngine> services)
        {
            var result = new SearchResult();
            int offset = data.Offset;
            // A Count of 0 means 100, matching GetMapNetRequest.
            int count = data.Count == 0 ? 100 : data.Count;
            int totalHits = 0;
            var scoreDocs = new List<string>();
            var allIsReady = true;
            var engines = services as ISearchServiceEngine[] ?? services.ToArray();
            foreach (var service in engines)
            {
                if (!service.IsReady)
                {
                    allIsReady = false;
                    continue;
                }
                else
                {
                    result.ReadyIndexes++;
                }
            }
            if (!allIsReady)
            {
                return result;
            }

            // Each engine is asked for Offset + Count hits from the first. For example, with
            // Offset 150 and Count 100, engine A returns 120 hits: none are taken, count stays 100
            // and offset becomes 30. Engine B returns 200 hits: hits 30 to 129 are taken, count
            // falls to 0 and the loop stops.
            foreach (var searchService in engines)
            {
                if (!searchService.IsReady)
                {
                    break;
                }

                allIsReady = searchService.IsReady;
                var queryRequest = GetMapNetRequest(data, searchService);
                result.Request = queryRequest;
                var itemResponse = searchService.Search(queryRequest);
                if (itemResponse != null && itemResponse.Documents.FastAny())
                {
                    totalHits += itemResponse.Documents.Count;
                    var size = result.Documents.Count;
                    foreach (var t in itemResponse.Documents.Skip(offset).Take(count))
                    {
                        result.Documents.Add(t);
                    }
                    // Subtracts only the documents added by this engine, since size held the count
                    // before this engine's hits were added.
                    count = count - result.Documents.Count + size;
                    offset = offset - itemResponse.Documents.Count;
                    // The offset is clamped at 0 once an engine covered it, so later engines are
                    // read from their first hit.
                    offset = offset > 0 ? offset : 0;
                    if (count <= 0)
                    {
                        break;
                    }
                }
                // These totals are written at the end of each pass that does not break, so each
                // write reflects every engine searched so far.
                result.TotalHits = totalHits;
                result.ScoreDocs = result.Documents.Count;
                result.IsReady = allIsReady;
            }
            return result;
        }

        public SearchResult Search(SearchDocumentRequest request)
        {
            // The memory check runs first, and GetServices then runs CheckCanSearch, which may
            // throw when memory stays above the limit.
            CheckMemory();
            SearchResult result;
            var services = GetServices(request);
            // Short requests get ids paged across engines; full requests get documents with
            // highlights, score and terms from MapSearchToResponse.
            if (request.IsShort)
            {
                result = MapSearchIdsToResponse(request, services);
                return result;
            }
            result = MapSearchToResponse(request, services);
            return result;
        }

        /// <summary>
        /// Unlike the short path, each engine is skipped by the request's own Offset and asked for
        /// the full Count. Highlights, Score and Terms are replaced by each engine that returns
        /// hits, so the last such engine wins.
        /// </summary>
        private SearchResult MapSearchToResponse(SearchDocumentRequest data, IEnumerable<ISearchServiceEngine> services)
        {
            var result = new SearchResult { Documents = new List<IndexDocument>() };
            int totalHits = 0;
            int scoreDocs = 0;
            int count = data.Count == 0 ? 100 : data.Count;
            var allIsReady = true;
            var engines = services as ISearchServiceEngine[] ?? services.ToArray();
            foreach (var service in engines)
            {
                if (!service.IsReady)
                {
                    allIsReady = false;
                    continue;
                }
                else
                {
                    result.ReadyIndexes++;
                }
            }
            if (!allIsReady)
            {
                return result;
            }

            // Traced: with Count 10, engine A returns 4 hits and scoreDocs becomes 4, so the loop
            // goes on; engine B returns 12 hits, its first 10 are added (14 documents in all),
            // scoreDocs becomes 16 and the loop stops.
            foreach (var searchService in engines)
            {
                if (!searchService.IsReady)
                {
                    break;
                }

                allIsReady = searchService.IsReady;
                var queryRequest = GetMapNetRequest(data, searchService);
                result.Request = queryRequest;
                var itemResponse = searchService.Search(queryRequest);
                if (itemResponse != null)
                {
                    if (itemResponse.Documents.FastAny())
                    {
                        foreach (var t in itemResponse.Documents.Skip(data.Offset).Take(count))
                        {
                            result.Documents.Add(t);
                        }

                        result.Highlights = itemResponse.Highlights;
                        result.Score = itemResponse.Score;
                        result.Terms = itemResponse.Terms;
                        totalHits += itemResponse.Documents.Count;
                    }

                    // scoreDocs also counts a non-null empty list as zero, while totalHits grows
                    // only when there were documents.
                    if (itemResponse.Documents != null)
                    {
                        scoreDocs += itemResponse.Documents.Count;
                    }
                }

                if (count <= scoreDocs)
                {
                    break;
                }
            }
            result.TotalHits = totalHits;
            result.ScoreDocs = scoreDocs;
            result.IsReady = allIsReady;
            return result;
        }

        private List<ISearchServiceEngine> GetServices(SearchDocumentRequest data)
        {
            CheckCanSearch();
            List<ISearchServiceEngine> services = new List<ISearchServiceEngine>();
            var engines = Get(data.IndexName);
            // A missing start time means now, and a start time in the future is clamped to now.
            var startDate = data.StartTimestamp ?? DateTime.UtcNow;
            if (startDate > DateTime.UtcNow)
            {
                startDate = DateTime.UtcNow;
            }
            if (engines.FastAny())
            {
                services.AddRange(engines);
            }
            else
            {
                var endDate = data.EndTimestamp ?? DateTime.UtcNow.AddHours(1);
                // When the name matches no engine, the first two engines by key are used, unless
                // the request starts inside the current in-memory window, in which case only the
                // in-memory engine is searched. For example, a request with no start time uses
                // now, which is always at or after the window start.
                services = _dictionaryName.OrderBy(s => s.Key).Select(x => x.Value).Take(2).ToList();
                if (startDate >= _dateTimeStart)
                {
                    services.Clear();
                    services.Add(CreateInMemory());
                }
            }
            // The discarded IsReady read is made on every chosen engine before it is returned to
            // the search.
            foreach (var service in services)
            {
                var _ = service.IsReady;
            }
            if (services.FastAny() == false)
            {
                // The error names the requested index, or the start time when no name was given.
                var startDateTimestamp = startDate.ToString();
                throw new InvalidOperationException($"Index not found for {data.IndexName ?? startDateTimestamp}");
            }
            return services;
        }

        private SearchQueryRequest GetMapNetRequest(SearchDocumentRequest data, ISearchServiceEngine searchService)
        {
            // The parsed query is the only clause, added as MUST, so every hit must match it.
            var filter = new BooleanQuery();
            var query = searchService.Parse(data.Query, data.Field);
            filter.Add(query, Occur.MUST);
            int size = data.Count;
            // A Count of 0 means 100 results. Each engine returns its hits from the first, up to
            // Offset + Count; the callers skip the Offset.
            if (size == 0)
            {
                size = 100;
            }
            return new SearchQueryRequest
            {
                Field = data.Field,
                Query = filter,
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
                ShowHighlight = !data.IsShort
            };
        }
    }
}
