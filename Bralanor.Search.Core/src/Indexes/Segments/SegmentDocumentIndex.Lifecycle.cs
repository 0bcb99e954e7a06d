/*
 * Manages the index lifetime. The constructor path opens storage by restoring the newest readable
 * commit, reloading its segments and deletion sets, and replaying the write-ahead log into a fresh
 * memory buffer. A background loop then flushes aged buffers and runs merges. Close stops that
 * loop, flushes, and releases the readers and the log. Segment readers, the frozen buffer and the
 * live buffer are combined into one source array, which is rebuilt whenever any of them changes.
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
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Terms;

namespace Bralanor.Search.Core.Indexes.Segments;

public sealed partial class SegmentDocumentIndex
{
    public IndexState IndexState { get; private set; }
    public string? ErrorMessage { get; private set; }
    public bool IsReady => !_closed && IndexState == IndexState.Ready;
    public ITermRepository TermRepository => _termRepository;

    /// <summary>
    /// Количество сегментов на диске.
    /// </summary>
    public int SegmentCount
    {
        get
        {
            // A read lock is needed because flushes and merges replace the _readers list under the
            // write lock.
            _lock.EnterReadLock();
            try
            {
                return _readers.Count;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// This is an opaque slot for the caller; the index only stores and returns it.
    /// </summary>
    object? ITermsCacheHost.SearchTermsCache
    {
        get => _searchTermsCache;
        set => _searchTermsCache = value;
    }

    public void Close()
    {
        // Repeated calls return at once, so Dispose after Close or Drop does nothing.
        if (_closed)
            return;
        // The maintenance loop is cancelled and given up to five minutes to stop before the final
        // flush. A fault from that task surfaces as AggregateException and is ignored here.
        _stop.Cancel();
        try
        {
            _maintenance?.Wait(TimeSpan.FromMinutes(5));
        }
        catch (AggregateException)
        {
        }
        // The final flush persists the buffer and any dirty deletion sets as a commit, so the next
        // Open has nothing left in the log to replay for them.
        Flush();
        _closed = true;
        IndexState = IndexState.Close;

        // Readers are disposed under the write lock, and the rebuild leaves only the fresh buffer
        // as a source.
        _lock.EnterWriteLock();
        try
        {
            foreach (var reader in _readers)
                reader.Dispose();
            _readers = [];
            RebuildSourcesLocked();
        }
        finally
        {
            _lock.ExitWriteLock();
        }
        _wal.Dispose();
    }

    public void Drop()
    {
        // Closing first releases the readers and the log, and then the whole folder is removed,
        // including the default terms subfolder when one was created.
        Close();
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// Файловый репозиторий термов по умолчанию — в подпапке <c>terms</c> индекса,
    /// чтобы директория открывалась <see cref="FileTermRepository"/> целиком.
    /// </summary>
    private static ITermRepository CreateTermRepository(string folder, ILocalLogger? logger)
    {
        var termsFolder = Path.Combine(folder, "terms");
        Directory.CreateDirectory(termsFolder);
        return new FileTermRepository(termsFolder, logger);
    }

    private void WaitTermRepository()
    {
        // This polls every 50 ms for up to ten minutes. Open must not start earlier, because the
        // tokenizer used during log replay was built on this repository.
        var end = DateTime.UtcNow.AddMinutes(10);
        while (!_termRepository.IsReady())
        {
            if (DateTime.UtcNow > end)
                throw new InvalidOperationException("Term repository is not ready");
            Thread.Sleep(50);
        }
    }

    private void Open()
    {
        // Without any readable commit the index starts empty: segment ids begin at 1 and the log
        // is read from position 1.
        var commit = LoadLatestCommit() ?? new SegmentCommit { NextSegmentId = 1, WalStart = 1 };
        _fields.Load(commit.Fields);
        foreach (var info in commit.Segments)
        {
            // A commit that names a segment whose meta cannot be read stops the opening rather
            // than leaving that segment's documents out.
            var meta = SegmentReader.ReadMeta(_folder, info.SegmentId)
                       ?? throw new InvalidOperationException($"Segment {info.SegmentId} of commit {commit.Generation} is missing");
            // DeletesGeneration 0 means the segment had no saved deletions. Otherwise the deletion
            // file written by that generation is loaded and sized to the segment's document count.
            DeletedDocuments? deleted = info.DeletesGeneration > 0
                ? DeletedDocuments.Load(DeletesPath(info.SegmentId, info.DeletesGeneration), meta.DocCount)
                : null;
            _readers.Add(new SegmentReader(_folder, meta, deleted) { DeletesGeneration = info.DeletesGeneration });
        }
        _nextSegmentId = commit.NextSegmentId;
        _generation = commit.Generation;
        _walStart = commit.WalStart;
        // At this point there are no pending segments, so segment and commit files that this
        // commit does not name are removed.
        DeleteUnreferencedFiles(commit);

        // The buffer takes the next free id, so replayed documents go into a segment id the loaded
        // commit never used.
        _buffer = new MemorySegment(_nextSegmentId++, _fields);
        RebuildSourcesLocked();

        var replayed = 0;
        // Every logged operation from WalStart is replayed. Inserts ("I") are tokenized again;
        // other records get no prepared document and act only as deletes by id.
        foreach (var record in _wal.Read(_walStart))
        {
            Apply(record, record.Op == "I" ? _tokenizer.Prepare(record) : null);
            replayed++;
        }
        // The log is opened for new appends only after replay has finished.
        _wal.Open();
        if (replayed > 0)
            _logger?.Info($"Segment index {_folder}: {replayed} operations replayed from the log");
    }

    private SegmentCommit? LoadLatestCommit()
    {
        // Generations are tried newest first. A file with damaged JSON is logged and the next
        // older one is tried, but other read errors are not caught.
        foreach (var generation in ListCommits().OrderByDescending(x => x))
        {
            try
            {
                var json = File.ReadAllBytes(CommitPath(generation));
                var commit = JsonSerializer.Deserialize<SegmentCommit>(json, _commitOptions);
                if (commit != null)
                    return commit;
            }
            catch (JsonException ex)
            {
                _logger?.Warn($"Segment index commit {generation} is damaged: {ex.Message}");
            }
        }
        return null;
    }

    private void RebuildSourcesLocked()
    {
        // Sources are ordered as disk readers in list order, then the frozen buffer, then the live
        // buffer. ToDictionary throws if two sources share a segment id. Callers hold the write
        // lock, except Open, which runs inside the constructor.
        var list = new List<ISegmentSource>(_readers.Count + 2);
        list.AddRange(_readers);
        if (_frozen != null)
            list.Add(_frozen);
        if (_buffer != null)
            list.Add(_buffer);
        _sources = list.ToArray();
        _sourceById = list.ToDictionary(x => x.SegmentId);
    }

    private List<long> ListCommits()
    {
        var list = new List<long>();
        foreach (var file in Directory.EnumerateFiles(_folder, CommitPrefix + "*"))
        {
            // For example, segments_12 yields 12, while segments_12.tmp fails to parse and is
            // skipped.
            if (long.TryParse(Path.GetFileName(file)[CommitPrefix.Length..], out var generation))
                list.Add(generation);
        }
        return list;
    }

    private string CommitPath(long generation)
    {
        return Path.Combine(_folder, CommitPrefix + generation);
    }

    private string DeletesPath(long segmentId, long generation)
    {
        return Path.Combine(_folder, SegmentFormat.DeletesFileName(segmentId, generation));
    }

    /// <summary>
    /// Полное слияние всех сегментов (технологическая основа операции REINDEX).
    /// </summary>
    public void Reindex()
    {
        // The buffer is flushed first so that its documents take part in the full merge.
        Flush();
        while (true)
        {
            // Merges repeat until none is available. If MergeOnce finds nothing because the
            // background loop still holds some readers, this waits for those merges to end and
            // then tries again.
            if (MergeOnce(all: true))
                continue;
            bool running;
            lock (_commitSync)
                running = _merging.Count > 0;
            if (!running)
                break;
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// One merge step according to the index settings.
    /// </summary>
    public bool MergeOnce()
    {
        return MergeOnce(all: false);
    }

    private async Task MaintainAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // On each tick, a non-empty buffer older than FlushInterval is flushed. Then, when
                // merging is enabled, merge steps run until none is selected or the loop is
                // cancelled.
                await Task.Delay(MaintenanceInterval, cancellationToken).ConfigureAwait(false);
                // _buffer is read once because a concurrent flush can replace it between the two
                // checks.
                var buffer = _buffer;
                if (buffer.DocCount > 0 && DateTime.UtcNow - buffer.CreatedUtc >= _settings.FlushInterval)
                    Flush();
                if (_settings.MergeEnabled)
                {
                    while (!cancellationToken.IsCancellationRequested && MergeOnce(all: false))
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Close ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is recorded in ErrorMessage and logged, and the loop carries
                // on at the next tick.
                ErrorMessage = ex.Message;
                _logger?.Error($"Segment index {_folder} maintenance failed", ex);
            }
        }
    }
}
