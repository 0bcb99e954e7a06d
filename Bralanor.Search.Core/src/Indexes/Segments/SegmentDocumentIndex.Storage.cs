/*
 * Handles writes and persistence. Save and Delete turn input into log records, append them to the
 * write-ahead log and apply them to the memory buffer inside one _writeSync section. Every record
 * first removes older documents with the same external id, which makes Save an upsert. Flush
 * freezes the buffer, writes it as an immutable disk segment, swaps it in as a reader and commits.
 * Commit writes a numbered commit file describing every segment and its deletion file, trims the
 * log and removes files the commit no longer references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Indexes.Segments;

public sealed partial class SegmentDocumentIndex
{
    private const string NoStoredFields = "The segment index does not store field values";
    /// <summary>
    /// Batches below 64 records are tokenized sequentially; batches of 64 or more use Parallel.For.
    /// </summary>
    private const int ParallelPrepareThreshold = 64;
    /// <summary>
    /// ApplyAll holds the write lock for at most this many records at a time.
    /// </summary>
    private const int ApplyChunkSize = 256;

    /// <summary>
    /// These operations need stored field values, which segments do not keep, so they always throw.
    /// </summary>
    public void Export(IDocumentIndex documentIndex)
    {
        throw new NotSupportedException(NoStoredFields + ": an export is not possible");
    }

    public void CopyTo(IDocumentIndex documentIndex)
    {
        throw new NotSupportedException(NoStoredFields + ": a copy is not possible");
    }

    public void Stream(Stream stream, string type)
    {
        throw new NotSupportedException(NoStoredFields + ": streaming is not possible");
    }

    public void Export(Stream stream)
    {
        throw new NotSupportedException(NoStoredFields + ": an export is not possible");
    }

    public void Import(Stream stream)
    {
        throw new NotSupportedException("Import is not supported by the segment index: save the documents instead");
    }

    public void Save(IndexDocument[] items)
    {
        // Null or empty input returns before the closed check, so it does nothing even on a closed
        // index.
        if (items == null || items.Length == 0)
            return;
        CheckOpen();
        // Tokenizing happens before any lock is taken. Each slot of prepared is written by exactly
        // one iteration, so the parallel loop needs no synchronization.
        var records = items.Select(DocumentTokenizer.ToRecord).ToArray();
        var prepared = new BufferedDocument[records.Length];
        if (records.Length >= ParallelPrepareThreshold)
        {
            Parallel.For(0, records.Length, i => prepared[i] = _tokenizer.Prepare(records[i]));
        }
        else
        {
            for (var i = 0; i < records.Length; i++)
                prepared[i] = _tokenizer.Prepare(records[i]);
        }
        // TryFreezeBuffer takes the same lock before rotating the log. Because of this, a batch's
        // log records and its buffered documents always land on the same side of a rotation.
        lock (_writeSync)
        {
            _wal.Append(records);
            ApplyAll(records, prepared);
        }
        // This check runs after _writeSync is released. Flush takes _commitSync before _writeSync,
        // so calling it while holding _writeSync would reverse that order against a concurrent
        // flush or merge.
        if (NeedsFlush())
            Flush();
    }

    public void Save(List<IndexDocument> items)
    {
        // A null list becomes a null array, which the array overload ignores.
        Save(items?.ToArray());
    }

    public void Delete(IEnumerable<string> externalIds)
    {
        // Null input and null or empty ids are dropped, and each remaining id becomes a delete
        // record with Op "D".
        var records = (externalIds ?? [])
            .Where(x => !string.IsNullOrEmpty(x))
            .Select(x => new WalRecord { Op = "D", Id = x })
            .ToArray();
        if (records.Length == 0)
            return;
        CheckOpen();
        lock (_writeSync)
        {
            _wal.Append(records);
            // An all-null prepared array makes ApplyAll delete matching documents without adding
            // anything. Delete never triggers a flush.
            ApplyAll(records, new BufferedDocument[records.Length]);
        }
    }

    public void Flush()
    {
        lock (_commitSync)
        {
            // _commitSync serializes flushes with each other and with merge swaps, so segment
            // writes and commit generations happen one at a time.
            if (!TryFreezeBuffer(out var frozen, out var walStart))
                return;

            SegmentReader? newReader = null;
            // A buffer with no documents is still committed when it was frozen only to persist
            // dirty deletion sets of existing segments.
            if (frozen.DocCount > 0)
            {
                var meta = SegmentWriter.Write(_folder, frozen.SegmentId, frozen.Documents, _fields.Fields);
                newReader = new SegmentReader(_folder, meta, null);
            }
            // The term repository is saved before the commit that lists the new segment is
            // written.
            _termRepository.Save();

            _lock.EnterWriteLock();
            try
            {
                if (newReader != null)
                {
                    // The frozen buffer is still a search source until the swap, so deletes may
                    // have hit it. Its document numbers are reused unchanged as document numbers
                    // of the new reader.
                    for (var doc = 0; doc < frozen.DocCount; doc++)
                    {
                        if (frozen.IsDeleted(doc))
                            newReader.Delete(doc);
                    }
                    // The new segment goes after every existing reader.
                    _readers = _readers.Append(newReader).ToList();
                }
                _frozen = null;
                RebuildSourcesLocked();
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Commit runs after the swap so the new reader is listed in the commit. Only then is
            // the id dropped from _pendingSegments, because until a commit references the segment,
            // that set is what protects its files.
            Commit(walStart);
            _pendingSegments.Remove(frozen.SegmentId);
        }
    }

    private void Apply(WalRecord record, BufferedDocument? prepared)
    {
        ApplyAll([record], [prepared]);
    }

    private void ApplyAll(IReadOnlyList<WalRecord> records, IReadOnlyList<BufferedDocument?> prepared)
    {
        // Hashes are computed before taking the lock. A missing id hashes to 0, and DeleteLocked
        // skips it anyway.
        var hashes = new ulong[records.Count];
        for (var i = 0; i < hashes.Length; i++)
        {
            var id = records[i].Id;
            hashes[i] = string.IsNullOrEmpty(id) ? 0 : ExternalIdHash.Compute(id);
        }
        var found = new List<int>();
        // For example, 600 records are applied in three lock sections covering 0–255, 256–511 and
        // 512–599, so searches can take the read lock between chunks.
        for (var from = 0; from < records.Count; from += ApplyChunkSize)
        {
            var to = Math.Min(records.Count, from + ApplyChunkSize);
            _lock.EnterWriteLock();
            try
            {
                for (var i = from; i < to; i++)
                {
                    // The older version of the id is removed from every source before the new one
                    // is added. This includes earlier copies from this same batch already in the
                    // buffer, so the last copy of a duplicated id wins.
                    DeleteLocked(records[i].Id, hashes[i], found);
                    if (prepared[i] != null)
                        _buffer.Add(prepared[i]!);
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }

    private void DeleteLocked(string? externalId, ulong hash, List<int> found)
    {
        // found is a scratch list cleared for each source, and every match in every source is
        // deleted, not only the first.
        if (string.IsNullOrEmpty(externalId))
            return;
        foreach (var source in _sources)
        {
            found.Clear();
            source.FindByExternalId(externalId, hash, found);
            foreach (var local in found)
                source.Delete(local);
        }
    }

    /// <summary>
    /// Замораживает буфер и заводит новый.
    /// Замороженный буфер остается источником данных до материализации сегмента.
    /// Возвращает <c>false</c>, если нечего материализовать и нечего фиксировать.
    /// </summary>
    private bool TryFreezeBuffer(out MemorySegment frozen, out long walStart)
    {
        // Holding _writeSync means no Save or Delete can run between rotating the log and swapping
        // the buffer, so every record after walStart belongs to the new buffer.
        lock (_writeSync)
        {
            frozen = null!;
            walStart = 0;
            // An empty buffer with no dirty deletes returns false and nothing is committed. An
            // empty buffer with dirty deletes still rotates the log and leads to a commit.
            if (_buffer.DocCount == 0 && !_readers.Any(x => x.DeletesDirty))
                return false;
            walStart = _wal.Rotate();
            _lock.EnterWriteLock();
            try
            {
                frozen = _buffer;
                // Marking the id pending keeps DeleteUnreferencedFiles from removing the segment's
                // files before a commit references them. An empty frozen buffer is not kept as a
                // source.
                _pendingSegments.Add(frozen.SegmentId);
                _frozen = frozen.DocCount > 0 ? frozen : null;
                _buffer = new MemorySegment(_nextSegmentId++, _fields);
                RebuildSourcesLocked();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
            return true;
        }
    }

    private bool NeedsFlush()
    {
        var buffer = _buffer;
        // Either threshold alone is enough to trigger a flush.
        return buffer.DocCount >= _settings.FlushDocumentCount || buffer.TokenCount >= _settings.FlushTokenCount;
    }

    /// <summary>
    /// Записывает новое поколение коммита и удаляет файлы, на которые оно больше не ссылается.
    /// </summary>
    private void Commit(long walStart)
    {
        // Both callers hold _commitSync, so no two commits compute the same generation.
        // _generation advances only after the file is written.
        var generation = _generation + 1;
        _lock.EnterReadLock();
        List<SegmentReader> readers;
        long nextSegmentId;
        try
        {
            readers = _readers.ToList();
            nextSegmentId = _nextSegmentId;
        }
        finally
        {
            _lock.ExitReadLock();
        }
        var commit = new SegmentCommit
        {
            Generation = generation,
            NextSegmentId = nextSegmentId,
            WalStart = walStart,
            Fields = _fields.Fields.ToList()
        };
        // Each dirty deletion set is saved under the new generation's file name. The file
        // referenced by the previous commit stays intact until this commit supersedes it.
        foreach (var reader in readers)
        {
            if (reader.DeletesDirty)
            {
                reader.DeletesDirty = false;
                reader.Deleted.Save(DeletesPath(reader.SegmentId, generation));
                reader.DeletesGeneration = generation;
            }
            commit.Segments.Add(new CommitSegment { SegmentId = reader.SegmentId, DeletesGeneration = reader.DeletesGeneration });
        }
        // State advances only after the commit file is in place. The log before walStart and the
        // unreferenced files are removed last, so a failure earlier leaves the previous commit and
        // its log in place.
        WriteCommit(commit);
        _generation = generation;
        _walStart = walStart;

        _wal.DeleteBefore(walStart);
        DeleteUnreferencedFiles(commit);
    }

    private void WriteCommit(SegmentCommit commit)
    {
        var path = CommitPath(commit.Generation);
        var temp = path + ".tmp";
        // The commit is written to a .tmp file, flushed to disk and then renamed, so a partly
        // written commit exists only under the .tmp name. ListCommits skips that name because its
        // suffix does not parse.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, commit, _commitOptions);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    private void DeleteUnreferencedFiles(SegmentCommit commit)
    {
        // For example, if the commit references {12 → 7}, then 00000012_5.del is deleted,
        // 00000012_7.del is kept, and 00000013.doc is deleted unless segment 13 is pending.
        var referenced = commit.Segments.ToDictionary(x => x.SegmentId, x => x.DeletesGeneration);
        foreach (var fullPath in Directory.EnumerateFiles(_folder))
        {
            var name = Path.GetFileName(fullPath);
            if (name.StartsWith(CommitPrefix, StringComparison.Ordinal))
            {
                // Every other file with the commit prefix is removed, including leftover .tmp
                // files.
                if (name != CommitPrefix + commit.Generation)
                    TryDelete(fullPath);
                continue;
            }
            if (!TryParseSegmentFile(name, out var segmentId, out var deletesGeneration))
                continue;
            // Files of segments still being flushed or merged are left alone.
            if (_pendingSegments.Contains(segmentId))
                continue;
            if (!referenced.TryGetValue(segmentId, out var referencedDeletes))
                TryDelete(fullPath);
            else if (deletesGeneration.HasValue && deletesGeneration.Value != referencedDeletes)
                TryDelete(fullPath);
        }
    }

    private static bool TryParseSegmentFile(string name, out long segmentId, out long? deletesGeneration)
    {
        segmentId = 0;
        deletesGeneration = null;
        // Two name forms are accepted, each starting with an eight-character number. After it, '.'
        // marks a segment file: 00000012.tdi gives id 12 and no generation. After it, '_' plus a
        // generation and ".del" marks a deletion file: 00000012_7.del gives id 12 and generation
        // 7. Anything else returns false.
        if (name.Length < 9 || (name[8] != '.' && name[8] != '_'))
            return false;
        if (!long.TryParse(name[..8], out segmentId))
            return false;
        if (name[8] == '.')
            return true;
        var dot = name.IndexOf('.', 9);
        if (dot < 0 || !name.EndsWith(".del", StringComparison.Ordinal))
            return false;
        if (!long.TryParse(name[9..dot], out var generation))
            return false;
        deletesGeneration = generation;
        return true;
    }

    private void TryDelete(string path)
    {
        // Files that cannot be deleted now are only logged. DeleteUnreferencedFiles runs again on
        // every commit and open, so they are retried later.
        try
        {
            File.Delete(path);
        }
        catch (IOException ex)
        {
            _logger?.Debug($"Segment index file {path} is not deleted yet: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger?.Debug($"Segment index file {path} is not deleted yet: {ex.Message}");
        }
    }

    private void CheckOpen()
    {
        if (_closed)
            throw new ObjectDisposedException(nameof(SegmentDocumentIndex), "The segment index is closed");
    }
}
