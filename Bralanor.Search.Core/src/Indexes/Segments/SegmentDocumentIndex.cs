/*
 * Holds the shared state of the segment index and the merge path. Writes go to a log and a memory
 * buffer, flushes turn buffers into disk segments, and merges combine disk segments into new ones.
 * Each of these publishes its change by replacing _readers and rebuilding the source array under
 * the write lock. Where locks nest, they are taken in the order _commitSync, _writeSync, _lock. A
 * merge selects and reserves its inputs under _commitSync, builds the new segment with no lock
 * held, then swaps it in and commits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Indexes.Segments.Querying;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;
using Term = Bralanor.Search.Core.Common.Entities.Terms.Term;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// The segment index engine: WAL + memory segment + immutable disk segments.
/// </summary>
public sealed partial class SegmentDocumentIndex : IDocumentIndex, IDocumentIndexTerm, IDisposable, ITermsCacheHost
{
    private static readonly JsonSerializerOptions _commitOptions = new()
    {
        WriteIndented = true
    };
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// These are the extensions tried when removing the files of a merge result that has no
    /// documents.
    /// </summary>
    private static readonly string[] SegmentExtensions =
    [
        ".meta", ".tdi", ".tix", ".doc",
        ".pos", ".col", ".ext", ".exh"
    ];

    private const string CommitPrefix = "segments_";

    private readonly string _folder;
    private readonly IMorphology _morphology;
    private readonly ITermRepository _termRepository;
    private object? _searchTermsCache;
    private readonly SegmentIndexSettings _settings;
    private readonly ILocalLogger? _logger;
    private readonly SegmentFieldRegistry _fields;
    private readonly DocumentTokenizer _tokenizer;
    private readonly SegmentQueryExecutor _executor;
    private readonly WriteAheadLog _wal;
    /// <summary>
    /// Recursion is allowed, so a thread holding the write lock may also enter the read lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.SupportsRecursion);
    private readonly object _writeSync = new();
    private readonly object _commitSync = new();

    /// <summary>
    /// _buffer receives new documents. _frozen is a buffer being written to disk and stays
    /// searchable until its reader replaces it. _sources and _sourceById are derived from these and
    /// rebuilt together.
    /// </summary>
    private MemorySegment _buffer;
    private MemorySegment? _frozen;
    private List<SegmentReader> _readers = [];
    private ISegmentSource[] _sources = [];
    private Dictionary<long, ISegmentSource> _sourceById = [];
    /// <summary>
    /// Ids of segments being flushed or merged, whose files must survive DeleteUnreferencedFiles
    /// until a commit references them.
    /// </summary>
    private readonly HashSet<long> _pendingSegments = [];
    /// <summary>
    /// Readers currently feeding a merge; they are excluded from further merge selection.
    /// </summary>
    private readonly HashSet<SegmentReader> _merging = [];
    private long _nextSegmentId;
    private long _generation;
    private long _walStart;
    private Task? _maintenance;
    private readonly CancellationTokenSource _stop = new();
    private volatile bool _closed;

    /// <summary>
    /// The mask covers the low 56 bits, the same bits the shift leaves below IdPrefix.
    /// </summary>
    internal const long IdPrefixMask = 0x00FF_FFFF_FFFF_FFFFL;
    internal const int IdPrefixShift = 56;

    /// <summary>
    /// Identifier prefix bits above the 56-bit payload (segment id and doc number).
    /// </summary>
    internal long IdPrefix;

    public SegmentDocumentIndex(string folder, IMorphology morphology, ITermRepository termRepository, IWordSelector? wordSelector, SegmentIndexSettings settings)
    {
        // folder must not be null. A null settings object falls back to defaults, and a null term
        // repository falls back to a file repository in the terms subfolder.
        ArgumentNullException.ThrowIfNull(folder);
        _folder = folder;
        Directory.CreateDirectory(folder);
        _settings = settings ?? new SegmentIndexSettings();
        _logger = _settings.Logger;
        _morphology = morphology;
        _termRepository = termRepository ?? CreateTermRepository(folder, _logger);
        _fields = new SegmentFieldRegistry(_settings.PositionFields);
        _tokenizer = new DocumentTokenizer(wordSelector ?? new IndexWordSelector(), _termRepository, _fields);
        _executor = new SegmentQueryExecutor(_fields, _settings);
        _wal = new WriteAheadLog(folder, _settings.SyncWrites);

        // The repository must be ready and Open must finish replaying the log before the index
        // reports Ready and the background loop starts flushing and merging.
        WaitTermRepository();
        Open();

        IndexState = IndexState.Ready;
        _maintenance = Task.Run(() => MaintainAsync(_stop.Token));
    }

    private bool MergeOnce(bool all)
    {
        List<SegmentReader> sources;
        DeletedDocuments[] snapshots;
        long newSegmentId;

        lock (_commitSync)
        {
            var available = _readers.Where(x => !_merging.Contains(x)).ToList();
            // With all, every available reader is merged when there are at least two or any one
            // has deletions; a single reader with no deletions yields nothing. Otherwise
            // SegmentMerger.Select picks the group.
            sources = all
                ? available.Count > 1 || available.Any(x => x.Deleted.Count > 0) ? available : []
                : SegmentMerger.Select(available, _settings);
            if (sources.Count == 0)
                return false;
            // TryFreezeBuffer also advances _nextSegmentId under _writeSync, so the merge id is
            // reserved under that lock too.
            lock (_writeSync)
                newSegmentId = _nextSegmentId++;
            _pendingSegments.Add(newSegmentId);
            foreach (var source in sources)
                _merging.Add(source);
            // Deletion sets are cloned so that deletes arriving during the merge can be told apart
            // from those already reflected in the merge input.
            snapshots = sources.Select(x => x.Deleted.Clone()).ToArray();
        }

        try
        {
            // The merge itself runs without any index lock, so searches and writes continue
            // meanwhile.
            var result = SegmentMerger.Merge(_folder, newSegmentId, sources, snapshots, _fields.Fields);
            lock (_commitSync)
                SwapMerged(sources, snapshots, result);
            _logger?.Info($"Segment index {_folder}: {sources.Count} segments merged into {newSegmentId} ({result.Meta.DocCount} documents)");
            return true;
        }
        finally
        {
            // Whether the merge succeeds or throws, its inputs and reserved id are released; an
            // exception still propagates to the caller.
            lock (_commitSync)
            {
                foreach (var source in sources)
                    _merging.Remove(source);
                _pendingSegments.Remove(newSegmentId);
            }
        }
    }

    /// <summary>
    /// Выполняется под <c>_commitSync</c>:
    /// заменяется группа сегментов на один результат слияния.
    /// </summary>
    private void SwapMerged(List<SegmentReader> sources, DeletedDocuments[] snapshots, MergeResult result)
    {
        // A result with no documents gets no reader, and its files are removed after the commit.
        var merged = result.Meta.DocCount > 0 ? new SegmentReader(_folder, result.Meta, null) : null;

        _lock.EnterWriteLock();
        try
        {
            if (merged != null)
            {
                for (var source = 0; source < sources.Count; source++)
                {
                    var map = result.DocMaps[source];
                    for (var doc = 0; doc < map.Length; doc++)
                    {
                        // A document deleted now but not in the snapshot was deleted during the
                        // merge, so it is deleted again in the merged segment through the doc map.
                        // A negative map entry means the document was not copied.
                        if (map[doc] >= 0 && sources[source].IsDeleted(doc) && !snapshots[source].IsDeleted(doc))
                            merged.Delete(map[doc]);
                    }
                }
            }
            // For example, merging [B, C] out of readers [A, B, C, D] gives an index of 1 and a
            // remaining list of [A, D]. The result goes in at position 1, giving [A, M, D].
            var index = _readers.IndexOf(sources[0]);
            var list = _readers.Where(x => !sources.Contains(x)).ToList();
            if (merged != null)
                list.Insert(Math.Min(Math.Max(0, index), list.Count), merged);
            _readers = list;
            RebuildSourcesLocked();
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // Inputs are disposed after the swap. The commit reuses _walStart because a merge does not
        // change the log.
        foreach (var source in sources)
            source.Dispose();
        Commit(_walStart);
        if (merged == null)
            DeleteSegmentFiles(result.Meta.SegmentId);
    }

    private void DeleteSegmentFiles(long segmentId)
    {
        foreach (var extension in SegmentExtensions)
        {
            var file = Path.Combine(_folder, SegmentFormat.FileName(segmentId, extension));
            if (File.Exists(file))
                TryDelete(file);
        }
    }

    public void AddFilter(List<DocumentFilter> items)
    {
        throw new NotSupportedException("Document filters are not supported by the segment index");
    }

    /// <summary>
    /// Runs the action under the read lock and releases the lock even if the action throws.
    /// </summary>
    private void ReadLocked(Action action)
    {
        _lock.EnterReadLock();
        try
        {
            action();
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }
}
