using System.Text.Json;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Indexes.Segments;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;

namespace Bralanor.Search.Core.Indexes;

/// <summary>
/// Segment index: the documents live in a fixed number of independent shards
/// (<see cref="SegmentDocumentIndex"/>), all of them use one shared term repository.
/// The index does not store field values (title, content, links), so exporting documents
/// (<see cref="Export(Stream)"/>, <see cref="CopyTo"/>, <see cref="Stream(Stream,string)"/>) is
/// not possible. Searching over the documents of these indexes is available only through <see cref="Search"/>.
/// </summary>
public sealed class SegmentShardDocumentIndex : IDocumentIndex, IDocumentIndexTerm, IDisposable, ITermsCacheHost
{
    private readonly object _openSync = new();
    private readonly string _folder;
    private readonly IMorphology _morphology;
    private readonly IWordSelector _wordSelector;
    private readonly SegmentIndexSettings _segmentSettings;
    private readonly int _shardCount;

    /// <summary>
    /// Shards. The array is set last, so <see cref="IsReady"/> appears only after the shards are loaded.
    /// </summary>
    private volatile SegmentDocumentIndex[] _shards;

    /// <summary>Background loading of the shards from 1st call of <see cref="IsReady"/>.</summary>
    private volatile Task _openTask;

    /// <summary>Shared repository of the terms, injected into all shards.</summary>
    private ITermRepository _termRepository;

    private object _searchTermsCache;
    private bool _dropped;

    private const string RoutingName = "fnv1a64-utf16-fmix64";

    // how long the search waits while the shared term repository is still loading
    private const int TermRepositoryWaitSeconds = 3;

    private static readonly JsonSerializerOptions _infoOptions = new()
    {
        IncludeFields = true,
        WriteIndented = true
    };

    public SegmentShardDocumentIndex(
        IShardSettings shardSettings,
        IMorphology morphology,
        IWordSelector wordSelector,
        SegmentIndexSettings segmentSettings)
    {
        ArgumentNullException.ThrowIfNull(shardSettings);

        // An empty Name puts the index directly in the shard folder; otherwise each named index
        // gets its own subfolder.
        _folder = String.IsNullOrEmpty(shardSettings.Name) ? shardSettings.FolderName : Path.Combine(shardSettings.FolderName, shardSettings.Name);
        _morphology = morphology;
        _wordSelector = wordSelector;
        _segmentSettings = segmentSettings ?? new SegmentIndexSettings();

        Directory.CreateDirectory(_folder);
        // The shard count of an existing index always comes from Segment.sinfo, not from the
        // settings: routing by hash depends on it, so changing it would send existing external ids
        // to the wrong shard.
        _shardCount = LoadOrCreateInfo(Math.Max(1, (int)shardSettings.ShardCount));

        IndexState = IndexState.Start;
    }

    /// <summary>
    /// Is there a segment shard index (a <c>Segment.sinfo</c> layout description) in the folder.
    /// </summary>
    public static bool IsSegmentShardIndex(string folder) => File.Exists(Path.Combine(folder, "Segment.sinfo"));

    public int ShardCount => _shardCount;

    public IndexState IndexState { get; private set; }

    public string ErrorMessage { get; private set; }

    /// <summary>
    /// The index is ready, when all the shards are loaded. While starting up it returns false:
    /// the first call starts the loading of the shards in the background.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (_shards != null)
            {
                // Ready also needs the shared term repository to report ready, since shards can be
                // open while the terms are still loading.
                return IndexState == IndexState.Ready && _termRepository != null && _termRepository.IsReady();
            }

            if (_dropped)
                return false;

            BeginOpen();

            return false;
        }
    }

    public ITermRepository TermRepository
    {
        get
        {
            EnsureOpen();

            return _termRepository;
        }
    }

    object ITermsCacheHost.SearchTermsCache
    {
        get => _searchTermsCache;
        set => _searchTermsCache = value;
    }

    /// <summary>
    /// The search of one query request. Every shard answers with its own top (<see cref="TopFieldDocs"/>).
    /// Until the term repository is loaded an empty answer with <see cref="TopFieldDocsShard.IsReady"/>
    /// <c>false</c> is returned.
    /// </summary>
    public TopFieldDocsShard Search(SearchQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var shards = EnsureOpen();

        // the search starts only after the shared term repository is fully loaded
        if (!WaitTermRepositoryReady())
        {
            return new TopFieldDocsShard
            {
                ShardResult = new List<TopFieldDocs>(),
                IsReady =
                    false
            };
        }

        // it gets changed (term ids, filters), so a private tree is used
        var query = request.Query as BooleanQuery;
        if (query == null)
        {
            query = new BooleanQuery();
            if (request.Query != null)
            {
                query.Add(request.Query, Occur.MUST);
            }
        }

        // The clone is taken also from a BooleanQuery passed in by the caller, because Simplify
        // and Fill rewrite the tree and the request object must stay unchanged.
        query = (BooleanQuery)query.Clone();

        QueryTreeSimplifier.Simplify(query);
        // The term ids are filled once here against the shared repository, so every shard searches
        // the same already resolved tree.
        IndexSearcherHelper.Fill(this, _morphology, query);

        var results = new TopFieldDocs[shards.Length];
        if (shards.Length == 1)
        {
            // no need to spawn tasks / join -> same result and no extra threads
            results[0] = shards[0].SearchFilled(query, request);
        }
        else
        {
            // Each task writes only its own slot of results, so no locking is needed and the shard
            // order of the answer is kept.
            Parallel.For(0, shards.Length, i =>
            {
                results[i] = shards[i].SearchFilled(query, request);
            });
        }

        return new TopFieldDocsShard
        {
            ShardResult = results.ToList(),
            IsReady = true
        };
    }

    /// <summary>
    /// Until the shared term repository is loaded the search waits a bit - if it still is
    /// not ready, false is returned.
    /// </summary>
    private bool WaitTermRepositoryReady()
    {
        var termRepository = _termRepository;
        if (termRepository == null)
            return false;

        if (termRepository.IsReady())
            return true;

        // Polls every 25 ms for up to TermRepositoryWaitSeconds; one last check after the deadline
        // covers loading that finishes during the final sleep.
        var deadline = DateTime.UtcNow.AddSeconds(TermRepositoryWaitSeconds);
        while (DateTime.UtcNow < deadline)
        {
            if (termRepository.IsReady())
                return true;

            Thread.Sleep(25);
        }

        return termRepository.IsReady();
    }

    public void Save(IndexDocument[] items)
    {
        if (items == null || items.Length == 0)
            return;

        var shards = EnsureOpen();
        if (shards.Length == 1)
        {
            shards[0].Save(items);
            return;
        }

        var groups = new List<IndexDocument>[shards.Length];
        foreach (var document in items)
        {
            if (document != null)
                (groups[ShardRouter.GetShard(document.ExternalId, shards.Length)] ??= new List<IndexDocument>()).Add(document);
        }

        // Shards with no documents in this batch are not called at all.
        Parallel.For(0, shards.Length, i =>
        {
            var group = groups[i];
            if (group != null)
                shards[i].Save(group.ToArray());
        });
    }

    public void Save(List<IndexDocument> items) => Save(items?.ToArray());

    public void Delete(IEnumerable<string> externalIds)
    {
        var shards = EnsureOpen();
        var groups = GroupByShard(externalIds, shards.Length);
        for (var i = 0; i < shards.Length; i++)
        {
            if (groups[i] != null)
                shards[i].Delete(groups[i]);
        }
    }

    public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
    {
        var shards = EnsureOpen();
        var groups = GroupByShard(externalIds, shards.Length);
        var results = new List<IndexDocument>();
        for (var i = 0; i < shards.Length; i++)
        {
            if (groups[i] != null)
                results.AddRange(shards[i].Get((IEnumerable<string>)groups[i]));
        }

        return results;
    }

    public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
    {
        var shards = EnsureOpen();
        var results = new Dictionary<long, string>();
        var groups = GroupByShard(ids, shards.Length);
        for (var i = 0; i < shards.Length; i++)
        {
            if (groups[i] == null)
                continue;

            foreach (var pair in shards[i].GetExternalIds(groups[i]))
                results[pair.Key] = pair.Value;
        }

        return results;
    }

    public IEnumerable<IndexDocument> Get(int top)
    {
        var results = new List<IndexDocument>();
        foreach (var shard in EnsureOpen())
        {
            // Shards are filled in array order until top is reached, so with top 10 and 6
            // documents in shard 0 the next shard is asked for 4; top of zero or less returns
            // nothing.
            if (results.Count >= top)
                break;

            results.AddRange(shard.Get(top - results.Count));
        }

        return results;
    }

    public IEnumerable<IndexDocument> Get(List<long> ids)
    {
        var shards = EnsureOpen();
        var groups = GroupByShard(ids, shards.Length);

        var results = new List<IndexDocument>();
        for (var i = 0; i < shards.Length; i++)
        {
            if (groups[i] != null)
                results.AddRange(shards[i].Get(groups[i]));
        }

        return results;
    }

    public List<IndexDocument> Get(DocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var results = new List<IndexDocument>();
        foreach (var shard in EnsureOpen())
            results.AddRange(shard.Get(request));

        if (!request.Top.HasValue)
            return results;

        //shard results concatenation (no sort) - top: limit of the total
        return results.Take(request.Top.Value).ToList();
    }

    public long GetCount() => EnsureOpen().Sum(x => x.GetCount());

    /// <summary>
    /// Distinct with ordinal comparison removes repeats when one external id is requested more than
    /// once.
    /// </summary>
    public List<string> Exists(IEnumerable<string> externalIds) => Get(externalIds)
        .Select(x => x.ExternalId)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// The sequence is the current document count across all shards, not a separate counter.
    /// </summary>
    public long Sequence() => GetCount();

    public long SizeOf()
    {
        return Directory.Exists(_folder)
            ? new DirectoryInfo(_folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length)
            : 0;
    }

    public void Clear()
    {
    }

    public void Close()
    {
        lock (_openSync)
        {
            var shards = _shards;
            if (shards == null)
                return;

            // _shards is cleared first so readers stop using the shards before they are closed.
            _shards = null;
            _openTask = null;

            //the shards first, then the shared term repository
            Parallel.ForEach(shards, x => x.Close());
            _termRepository.Save();
            _termRepository.Dispose();

            _termRepository = null;
            _searchTermsCache = null;

            IndexState = IndexState.Close;
        }
    }

    public void Drop()
    {
        lock (_openSync)
        {
            // Close takes the same lock again; Monitor locks are reentrant, so this does not
            // deadlock.
            Close();

            // After this flag is set BeginOpen never starts and EnsureOpen throws, so a dropped
            // index cannot be reopened by a status poll.
            _dropped = true;

            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);

            IndexState = IndexState.Empty;
        }
    }

    public void Dispose() => Close();

    public void Reindex()
    {
        Parallel.ForEach(EnsureOpen(), x => x.Reindex());
    }

    public void Flush()
    {
        Parallel.ForEach(EnsureOpen(), x => x.Flush());
    }

    public IndexRepositoryInfo GetIndexInfo()
    {
        var shards = _shards;
        var totalCount = shards?.Sum(x => x.GetCount()) ?? 0;
        var readyCount = shards == null ? 0 : shards.Count(x => x.IsReady);
        var ready = shards != null && IndexState == IndexState.Ready;

        return new IndexRepositoryInfo
        {
            Name = Path.GetFileName(_folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            IsReady = ready,
            TermCount = _termRepository?.GetInfo()?.Count ?? 0,
            IndexSize = SizeOf(),
            LoadDocumentCount = totalCount,
            UniqueCount = totalCount,
            Total = totalCount,
            State = IndexState,
            LastUsage = DateTime.UtcNow,
            ErrorMessage = ErrorMessage,
            ShardReady = readyCount,
            ShardCount = _shardCount,
            Progress = ready ? 100 : (_shardCount > 0 ? readyCount * 100 / _shardCount : 0)
        };
    }

    public List<Term> GetTerms(List<long> ids) => TermRepository.Get(ids);

    public Term GetTerm(string word) => TermRepository.Get(word);

    public List<Term> FindTerms(string word) => TermRepository.Find(word);

    /// <summary>
    /// Nothing is preloaded: the postings live in the shards.
    /// </summary>
    public void LoadTerms(List<long> termIds)
    {
    }

    /// <summary>
    /// The term ids existing in at least one shard - returned in the order of the request.
    /// </summary>
    public List<long> GetExistsTermIds(List<long> termIds)
    {
        if (termIds == null || termIds.Count == 0)
            return new List<long>();

        var exists = new HashSet<long>();
        foreach (var shard in EnsureOpen())
            exists.UnionWith(shard.GetExistsTermIds(termIds));

        // The result keeps the request order and repeats duplicate ids as often as they were asked
        // for.
        return termIds.Where(exists.Contains).ToList();
    }

    /// <summary>
    /// The number of the documents containing at least one of the terms (sum of the shards).
    /// </summary>
    public long GetFreqOfTerms(List<long> termIds) => EnsureOpen().Sum(x => x.GetFreqOfTerms(termIds));

    public double GetIdf(List<long> termIds)
    {
        // n is at least 1 so an empty index gives no log of zero; terms found in no document add
        // nothing. Example: n = 1000, df = 10 adds ln(100), about 4.6.
        var n = Math.Max(1, GetCount());
        var idf = 0d;

        foreach (var termId in termIds ?? new List<long>())
        {
            var df = GetFreqOfTerms(new List<long>{
                termId
            });
            if (df > 0)
                idf += Math.Log((double)n / df);
        }

        return idf;
    }

    //the docs are found with Search - these old IDocumentIndexTerm methods are not supported.
    #region IDocumentIndexTerm (not supported)

    public IDictionary<long, FindTermResult> Find(string field, List<long> termIds, IDictionary<long, FindTermResult> docIds) =>
        throw NotSupported("Find");

    public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds, bool highlight) =>
        throw NotSupported("Find");

    public IDictionary<long, FindTermResult> Find(string field, List<long> termIds) =>
        throw NotSupported("Find");

    public IDictionary<long, FindTermResult> Find(List<long> termIds) =>
        throw NotSupported("Find");

    public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds) =>
        throw NotSupported("Find");

    public IDictionary<long, FindTermResult> FindGroup(string field, List<long> termIds, List<long> termIds2) =>
        throw NotSupported("FindGroup");

    [Obsolete("will be delete in next version please use IDocumentIndexTerm")]
    public IIndexTermDocumentContainer GetIndex() => throw NotSupported("GetIndex");

    public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds) => throw NotSupported("GetIndex");

    #endregion

    //the segment index has no field values at all => export is not possible
    #region IDocumentIndex (fields / not supported)

    public void Export(IDocumentIndex documentIndex) =>
        throw new NotSupportedException("The segment index does not store field values: an export is not possible");

    public void CopyTo(IDocumentIndex documentIndex) =>
        throw new NotSupportedException("The segment index does not store field values: a copy is not possible");

    public void Stream(Stream stream, string type) =>
        throw new NotSupportedException("The segment index does not store field values: streaming is not possible");

    public void Export(Stream stream) =>
        throw new NotSupportedException("The segment index does not store field values: an export is not possible");

    public void Import(Stream stream) =>
        throw new NotSupportedException("Import is not supported by the segment index: save the documents instead");

    public void AddFilter(List<DocumentFilter> items) =>
        throw new NotSupportedException("Document filters are not supported by the segment index");

    #endregion

    /// <summary>
    /// Start the loading of the shards in the background from the 1st call of <see cref="IsReady"/>.
    /// </summary>
    private void BeginOpen()
    {
        // Unlocked first check keeps IsReady cheap on every poll; the same check is repeated under
        // the lock because two threads can pass it at once.
        if (_shards != null || _dropped || _openTask != null)
            return;

        lock (_openSync)
        {
            if (_shards != null || _dropped || _openTask != null)
                return;

            // keep the Error state
            if (IndexState != IndexState.Error)
                IndexState = IndexState.LoadIndex;

            _openTask = Task.Run(() =>
            {
                try
                {
                    EnsureOpen();
                }
                catch
                {
                    // the status was already saved (Error) and is read from IndexState;
                    // the next readiness poll may start the loading again
                    _openTask = null;
                }
            });
        }
    }

    private SegmentDocumentIndex[] EnsureOpen()
    {
        var shards = _shards;
        if (shards != null)
            return shards;

        lock (_openSync)
        {
            if (_shards != null)
                return _shards;

            if (_dropped)
                throw new ObjectDisposedException(nameof(SegmentShardDocumentIndex), "The index is dropped");

            // Any failure while opening is recorded as Error with the full exception text and
            // rethrown; the next EnsureOpen call tries the whole open again because _shards stays
            // null.
            IndexState = IndexState.LoadIndex;
            try
            {
                var termRepositoryFolder = Path.Combine(_folder, "terms");
                Directory.CreateDirectory(termRepositoryFolder);
                _termRepository = new FileTermRepository(
                    termRepositoryFolder,
                    _segmentSettings.Logger,
                    default,
                    _segmentSettings.BuildTermSnapshot);
                var shared = new SharedTermRepository(_termRepository);

                var opened = new SegmentDocumentIndex[_shardCount];
                Parallel.For(0, _shardCount, i =>
                {
                    var shard = new SegmentDocumentIndex(
                        Path.Combine(_folder, i.ToString()),
                        _morphology,
                        shared,
                        _wordSelector,
                        _segmentSettings)
                    {
                        //the shard number in the top bits
                        IdPrefix = (long)i << SegmentDocumentIndex.IdPrefixShift
                    };

                    opened[i] = shard;
                });

                // The shards array is published only after every shard is built, so readers that
                // see a non-null _shards never see a partly filled array.
                _shards = opened;
                ErrorMessage = null;
                IndexState = IndexState.Ready;

                return opened;
            }
            catch (Exception ex)
            {
                IndexState = IndexState.Error;
                ErrorMessage = ex.ToString();
                _segmentSettings.Logger?.Error("Segment shard index " + _folder + " is not opened: " + ex.Message, ex);
                throw;
            }
        }
    }

    /// <summary>
    /// The layout info of the index - how many shards it has.
    /// New files are written by a temp file first + Move.
    /// </summary>
    private int LoadOrCreateInfo(int shardCount)
    {
        var path = Path.Combine(_folder, "Segment.sinfo");
        if (File.Exists(path))
        {
            var info = JsonSerializer.Deserialize<SegmentShardInfo>(File.ReadAllBytes(path), _infoOptions);
            // Only version 1 with the same routing name is accepted; a layout written with another
            // hash or version is refused instead of being read with mismatched routing.
            if (info == null || info.Version != SegmentShardInfo.CurrentVersion || info.Routing != RoutingName || info.ShardCount < 1)
                throw new InvalidOperationException(path + ": unsupported segment shard index layout");

            return info.ShardCount;
        }

        var value = new SegmentShardInfo
        {
            Version = SegmentShardInfo.CurrentVersion,
            ShardCount = shardCount,
            Routing = RoutingName
        };

        // Writing to a temp file and then moving it over the target means a crash leaves either no
        // layout file or a complete one, never a half-written file.
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(value, _infoOptions));
        File.Move(temporaryPath, path, true);

        return shardCount;
    }

    private static List<string>[] GroupByShard(IEnumerable<string> externalIds, int shardCount)
    {
        var groups = new List<string>[shardCount];
        foreach (var externalId in externalIds ?? Enumerable.Empty<string>())
        {
            // Null or empty external ids are skipped, since they cannot be routed to a shard.
            if (String.IsNullOrEmpty(externalId))
                continue;

            (groups[ShardRouter.GetShard(externalId, shardCount)] ??= new List<string>()).Add(externalId);
        }

        return groups;
    }

    private static List<long>[] GroupByShard(IEnumerable<long> ids, int shardCount)
    {
        var groups = new List<long>[shardCount];
        foreach (var id in ids ?? Enumerable.Empty<long>())
        {
            // Internal ids carry the shard number in the top 8 bits (see IdPrefix in EnsureOpen),
            // so the unsigned shift recovers it directly; ids whose prefix is not below the shard
            // count belong to no shard and are silently dropped.
            var shard = (int)(id >>> SegmentDocumentIndex.IdPrefixShift);
            if (shard < shardCount)
                (groups[shard] ??= new List<long>()).Add(id);
        }

        return groups;
    }

    private static NotSupportedException NotSupported(string method) =>
        new($"{method} of the old searcher is not supported by the segment index: use Search");
}
