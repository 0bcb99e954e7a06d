/*
 * Stores variable-length rows keyed by a numeric id in two append-only files: a data file of row
 * bodies and a rows file of 24-byte entries (id, start offset, size as three longs). An id can own
 * several segments, and the in-memory RowPositionStore, rebuilt from the rows file by LoadHeaders,
 * maps each id to them. Write appends bodies and entries, flushes both files, then updates the
 * store and raises _needReindex when the store reports it. Reindex rewrites both files with
 * duplicated ids merged into one body, using a marker file and backups so the constructor can roll
 * back an interrupted swap. Reads, writes, loading and reindex all serialize on _sync, and reads
 * throw until loading has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;

namespace Bralanor.Search.Core.FileDataBases.V3;

/// <summary>
/// Бд для файлов, у которых есть инкриментальные части
/// </summary>
internal sealed class FileDb4IncrementalBytesV3 : IFileDataBaseV4
{
    private readonly ILocalLogger _localLogger;
    private readonly string _fileNameDb;
    private readonly string _fileNameDbRows;
    private readonly FileReadHandle _readHandle;
    /// <summary>
    /// Write streams are opened lazily by the properties below and set back to null by CloseStream,
    /// so the next write reopens them.
    /// </summary>
    private FileStream _fileStreamDb;
    private FileStream _fileStreamDbRows;
    /// <summary>
    /// Set at construction when there is no rows file, or by LoadHeaders; CheckIsReady rejects
    /// reads while it is false, and Close clears it.
    /// </summary>
    private volatile bool _wasLoad;
    private volatile FileDataBaseState _state;
    /// <summary>
    /// Estimated number of index entries (rows file length / 24), used only by the
    /// background-reindex heuristic in LoadHeaders.
    /// </summary>
    private int _size;
    /// <summary>
    /// Raised by writes and loading when the store reports duplicates; only a successful
    /// ReindexLocal clears it.
    /// </summary>
    private volatile bool _needReindex;

    /// <summary>
    /// Guards only the lazy opening and closing of the two write streams; _sync guards everything
    /// else.
    /// </summary>
    private readonly object _syncLoad = new();
    /// <summary>
    /// Highest id stored so far, -1 when empty; it only grows through UpdateMaxId and is reset when
    /// the store is rebuilt or closed.
    /// </summary>
    private long _maxId = -1;
    private readonly object _sync = new();
    /// <summary>
    /// Replaced as a whole on load, reindex and close; methods copy it into a local first so one
    /// call works on one store.
    /// </summary>
    private volatile RowPositionStore _rowTermInfo = new();

    private FileStream FileStreamDb
    {
        get
        {
            // Fast path without the lock; the check is repeated inside the lock so two threads
            // never open the file twice.
            if (_fileStreamDb != null)
            {
                return _fileStreamDb;
            }

            lock (_syncLoad)
            {
                if (_fileStreamDb != null)
                {
                    return _fileStreamDb;
                }

                // Append mode makes Length the end offset where the next body starts; the sharing
                // flags let readers open the same file meanwhile.
                _fileStreamDb = new FileStream(_fileNameDb, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            }

            return _fileStreamDb;
        }
    }

    private FileStream FileStreamDbRows
    {
        get
        {
            if (_fileStreamDbRows != null)
            {
                return _fileStreamDbRows;
            }

            lock (_syncLoad)
            {
                if (_fileStreamDbRows != null)
                {
                    return _fileStreamDbRows;
                }

                // Same double-checked lazy opening as the data stream, here for the rows file.
                _fileStreamDbRows = new FileStream(_fileNameDbRows, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            }

            return _fileStreamDbRows;
        }
    }

    /// <summary>
    /// Static, so one background reindex runs at a time across all instances in the process.
    /// </summary>
    private static readonly SemaphoreSlim BackgroundReindexGate = new(1, 1);

    // пороги мерджа
    internal static int MergeMinRows = 8; // min число отрезков для мерджа
    /// <summary>
    /// Mutable statics shared by every instance; GetMergeCandidates reads them on each call.
    /// </summary>
    internal static int MergeMaxRows = 32; // при большем числе отрезков мерджим без проверки размеров

    public FileDb4IncrementalBytesV3(string directory, string name, ILocalLogger localLogger)
    {
        _localLogger = localLogger;

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        _fileNameDb = GetFileNameDbNew(directory, name);
        _readHandle = new FileReadHandle(_fileNameDb);
        _fileNameDbRows = Path.Combine(directory, name + ".brow");
        // Runs before any size check or load, so a reindex cut off between backup and swap is
        // rolled back before the files are read.
        RecoverInterruptedReindex();

        // No rows file means an empty database: it is ready at once and LoadHeaders has nothing to
        // load.
        if (!File.Exists(_fileNameDbRows))
        {
            _state = FileDataBaseState.Ready;
            _wasLoad = true;
            return;
        }

        var fileInfo = new FileInfo(_fileNameDbRows);
        // Each entry is 24 bytes, so a 2,400-byte rows file gives 100; the estimate is capped at
        // 2,500,000 here, unlike the cap in LoadHeaders.
        _size = (int)Math.Min(fileInfo.Length / 24, 2500000);
    }

    #region Helper

    private static string GetFileNameDb(string directory, string name) => Path.Combine(directory, name + ".bidb");

    /// <summary>
    /// Новый формат: только id + position. В 3 раза компактнее.
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    private static string GetFileNameDbNew(string directory, string name) => Path.Combine(directory, name + ".nbidb");

    public static bool IsExists(string directory, string name) => File.Exists(GetFileNameDbNew(directory, name));

    #endregion

    public FileDataBaseState State => _state;

    private string ReindexMarkerFileName => _fileNameDb + ".reindex";
    private string BackupRowsFileName => _fileNameDbRows + ".back";
    private string BackupDbFileName => _fileNameDb + ".back";

    public bool ContainsKey(long id) => _rowTermInfo.Contains(id);

    /// <summary>
    /// Данные по строке
    /// </summary>
    /// <param name="id">номер строки</param>
    /// <returns></returns>
    public FileRowPositionInfo this[long id]
    {
        // Negative ids give null without touching the store.
        get => id < 0 ? null : _rowTermInfo.MapRowPosition(id);
        set
        {
            // A null value or null list is ignored; each non-null item is added as another segment
            // of the same id.
            if (value?.items == null)
            {
                return;
            }

            var store = _rowTermInfo;
            foreach (var rowInfo in value.items)
            {
                if (rowInfo == null)
                {
                    continue;
                }

                SetValue(store, id, rowInfo.start, rowInfo.size);
            }
        }
    }

    /// <summary>
    /// Returns the store's Add result, which callers treat as "reindex needed"; the max id is
    /// raised before the store changes.
    /// </summary>
    private bool SetValue(RowPositionStore rowTermInfo, long id, long start, int size)
    {
        UpdateMaxId(id);
        return rowTermInfo.Add(id, start, size);
    }

    private void UpdateMaxId(long id)
    {
        // Lock-free maximum: retry the compare-exchange until it succeeds or another thread has
        // stored a value at least as large. Example: _maxId 5 and id 9 stores 9; id 3 leaves it
        // unchanged.
        var max = Interlocked.Read(ref _maxId);
        while (max < id)
        {
            if (Interlocked.CompareExchange(ref _maxId, id, max) == max)
            {
                break;
            }

            max = Interlocked.Read(ref _maxId);
        }
    }

    public long Count => _rowTermInfo.Count;

    public void Reindex()
    {
        // Cheap check without the lock; it is repeated under _sync because another thread may have
        // finished a reindex meanwhile.
        if (!_needReindex)
        {
            return;
        }

        lock (_sync)
        {
            // Skipped before loading and while the state is already Reindex.
            if (!_needReindex || !_wasLoad || _state == FileDataBaseState.Reindex)
            {
                return;
            }

            _state = FileDataBaseState.Reindex;
            try
            {
#pragma warning disable CA1508
                // The flag is cleared only on success, so a failed or aborted rewrite is tried
                // again on the next Reindex.
                if (ReindexLocal())
#pragma warning restore CA1508
                {
                    _needReindex = false;
                }
            }
            finally
            {
                // State goes back to Ready even when ReindexLocal throws.
                _state = FileDataBaseState.Ready;
            }
        }
    }

    private void RecoverInterruptedReindex()
    {
        // The marker exists only between taking backups and finishing the swap in ReindexLocal.
        if (!File.Exists(ReindexMarkerFileName))
        {
            return;
        }

        // Restores only when both backups exist; with one missing, the live files are left as they
        // are.
        if (File.Exists(BackupRowsFileName) && File.Exists(BackupDbFileName))
        {
            _localLogger?.Warn(
                $"Reindex of {_fileNameDb} was interrupted, restoring from backup");
            File.Copy(BackupRowsFileName, _fileNameDbRows, overwrite: true);
            File.Copy(BackupDbFileName, _fileNameDb, overwrite: true);
        }
        else
        {
            _localLogger?.Error(
                $"Reindex of {_fileNameDb} was interrupted, but backup is incomplete");
        }

        // Deleted in both branches, so recovery is attempted once; backup files stay until the
        // next reindex removes them.
        File.Delete(ReindexMarkerFileName);
    }

    /// <summary>
    /// Перестроить данные что бы сделать более сжатым
    /// </summary>
    private bool ReindexLocal()
    {
        // Пустая БД: нечего перестраивать.
        if (_rowTermInfo.Length == 0)
        {
            // Both early returns report success, so Reindex clears _needReindex.
            return true;
        }

        var fileNameDb = _fileNameDb;

        if (!File.Exists(fileNameDb))
        {
            return true;
        }

        _localLogger?.Info("Reindex Start:" + fileNameDb);

        var tempFileNameDb = fileNameDb + ".tmp";
        var tempFileNameDbRows = _fileNameDbRows + ".tmp";

        try
        {
            // Leftover temp files from an earlier failed run would make FileMode.CreateNew throw.
            if (File.Exists(tempFileNameDb))
            {
                File.Delete(tempFileNameDb);
            }

            if (File.Exists(tempFileNameDbRows))
            {
                File.Delete(tempFileNameDbRows);
            }

            long newFileLength;
            long srcFileLength;
            using (var tempFileDb = new FileStream(tempFileNameDb, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var tempRows = new FileStream(tempFileNameDbRows, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sourceFile = new FileStream(fileNameDb, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                ReindexProcess(sourceFile, tempFileDb, tempRows);
            }

            // Lengths are measured after the streams are disposed, so buffered bytes are already
            // in the files.
            newFileLength = new FileInfo(tempFileNameDb).Length;
            srcFileLength = new FileInfo(fileNameDb).Length;

            // A larger result means nothing was compacted; abort with the live files untouched and
            // the temp files removed in finally.
            if (newFileLength > srcFileLength)
            {
                _localLogger?.Error($"{fileNameDb}: reindexed file is larger than source {newFileLength}>{srcFileLength}");
                return false;
            }

            // Closes the read handle and write streams so the live files can be overwritten;
            // writes reopen streams lazily afterwards.
            CloseStream();

            if (File.Exists(BackupRowsFileName))
            {
                File.Delete(BackupRowsFileName);
            }

            if (File.Exists(BackupDbFileName))
            {
                File.Delete(BackupDbFileName);
            }

            // Backups are written before the marker, so the marker can only appear once both
            // backups are complete.
            File.Copy(_fileNameDbRows, BackupRowsFileName, overwrite: true);
            File.Copy(fileNameDb, BackupDbFileName, overwrite: true);
            // The timestamp is informational; only the file's existence is checked.
            File.WriteAllText(ReindexMarkerFileName, DateTime.UtcNow.ToString("O"));

            try
            {
                _localLogger?.Info("Start copy " + tempFileNameDbRows + " to " + _fileNameDbRows);
                // The rows file is replaced first, then the data file; if either copy fails, both
                // are restored from backup.
                File.Copy(tempFileNameDbRows, _fileNameDbRows, overwrite: true);
                _localLogger?.Info("Start copy " + tempFileNameDb + " to " + fileNameDb);
                File.Copy(tempFileNameDb, fileNameDb, overwrite: true);
            }
            catch (Exception copyEx)
            {
                _localLogger?.Error(
                    $"Reindex replace failed {fileNameDb}, restoring backup: {copyEx.Message}", copyEx);
                // If restoring itself throws, the outer catch returns false and the marker stays
                // for the constructor's recovery.
                File.Copy(BackupRowsFileName, _fileNameDbRows, overwrite: true);
                File.Copy(BackupDbFileName, fileNameDb, overwrite: true);
                File.Delete(ReindexMarkerFileName);
                return false;
            }

            File.Delete(ReindexMarkerFileName);
            _localLogger?.Info("Reindex end " + fileNameDb);
            return true;
        }
        catch (Exception ex)
        {
            _localLogger?.Error("Reindex failed " + fileNameDb + ": " + ex.Message, ex);
            return false;
        }
        finally
        {
            if (File.Exists(tempFileNameDbRows))
            {
                File.Delete(tempFileNameDbRows);
            }

            if (File.Exists(tempFileNameDb))
            {
                File.Delete(tempFileNameDb);
            }

            // Runs on every path once the try has begun, so the store is rebuilt from whatever
            // rows file is now on disk, whether the swap happened, failed or was rolled back; this
            // also resets _maxId.
            _rowTermInfo = LoadRowInfos();
        }
    }

    private void ReindexProcess(FileStream sourceFile, FileStream tempFileDb, FileStream tempRows)
    {
        // Batches hold whole per-id entries; a batch is flushed once it holds more than 1,100 ids.
        var values = new List<FileRowPositionInfo>(1200);
        long count = 0;

        // Читаем файл одним большим буфером, если он не слишком большой
        byte[] bigBuffer = null;
        var srcLength = sourceFile.Length;
        // 1L << 29 bytes is 512 MiB; below that the whole data file is read once and batches slice
        // it in memory, otherwise each batch reads from the stream.
        if (srcLength < (1L << 29)) // 512 МБ лимит
        {
            bigBuffer = new byte[srcLength];
            ReadFully(sourceFile, bigBuffer);
        }

        var rowTermInfo = _rowTermInfo;
        var length = rowTermInfo.Length;

        // Ids are visited in ascending order with empty slots skipped, so batches are built in id
        // order.
        for (var i = 0L; i < length; i++)
        {
            var rowInfo = rowTermInfo.MapRowPosition(i);
            if (rowInfo == null)
            {
                continue;
            }

            values.Add(rowInfo);
            count++;

            if (count % 20000 == 0)
            {
                // Progress counts only non-empty ids, once per 20,000.
                _localLogger?.Info($"Reindex :{_fileNameDb}: from:{count} to:{length}");
            }

            if (values.Count <= 1100)
            {
                continue;
            }

            if (bigBuffer != null)
            {
                SaveReindex(bigBuffer, values, tempFileDb, tempRows);
            }
            else
            {
                SaveReindex(sourceFile, values, tempFileDb, tempRows);
            }

            values.Clear();
            // Batch rows are dropped before the next batch is read, keeping memory near one batch
            // plus the optional big buffer.
            GC.Collect(2, GCCollectionMode.Optimized);
        }

        if (values.FastAny())
        {
            if (bigBuffer != null)
            {
                SaveReindex(bigBuffer, values, tempFileDb, tempRows);
            }
            else
            {
                SaveReindex(sourceFile, values, tempFileDb, tempRows);
            }
        }

        if (bigBuffer != null)
        {
            bigBuffer = null;
            // Dropping the only reference before a forced collection lets the large buffer be
            // reclaimed right away.
            GC.Collect(2, GCCollectionMode.Forced);
        }
    }

    private static void ReadFully(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full.
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read <= 0)
            {
                // A file shorter than its reported Length is treated as an error rather than a
                // partial read.
                throw new EndOfStreamException(
                    $"Unexpected end of file: expected {buffer.Length} bytes, read {offset}");
            }

            offset += read;
        }
    }

    private void SaveReindex(byte[] bytes, List<FileRowPositionInfo> values, FileStream tempFileDb, FileStream tempRows)
    {
        // Same as the stream overload, but slices segments out of the file already in memory.
        var rows = FileBaseHelper.ReadBytesFromStream(bytes, values);

        SaveReindex(tempFileDb, tempRows, rows);
    }

    private void SaveReindex(Stream stream, List<FileRowPositionInfo> values, FileStream tempFileDb, FileStream tempRows)
    {
        var rows = FileBaseHelper.ReadBytesFromStream(stream, values);

        SaveReindex(tempFileDb, tempRows, rows);
    }

    private static void SaveReindex(FileStream tempFileDb, FileStream tempRows, List<FileRow> rows)
    {
        // Null rows are dropped and segments are grouped by id, in order of each id's first
        // appearance.
        var rowsDouble = rows
            .Where(x => x != null)
            .GroupBy(x => x.id)
            .ToList();
        var count = rowsDouble.Count;
        var newRows = new List<FileRow>(count);
        for (var i = 0; i < count; i++)
        {
            var v = rowsDouble[i];
            // An id with a single segment is copied unchanged.
            if (v.Count() <= 1)
            {
                newRows.Add(v.First());
                continue;
            }

            // Для дублей объединяем данные всех отрезков под одним id
            var list2 = new List<byte>(v.Sum(x => x.bytes?.Length ?? 0) + 1);
            // Each body begins with an 8-byte id; the merged body keeps one id prefix in the
            // machine's byte order, followed by every segment's bytes after its own prefix.
            list2.AddRange(BitConverter.GetBytes(v.Key));
            foreach (var bytes in v)
            {
                var arr = bytes.bytes;
                if (arr == null)
                {
                    continue;
                }

                // Segments of 8 bytes or fewer carry nothing past the prefix and are skipped.
                // Example: id 7 with segments of 20 and 15 bytes merges into 8 + 12 + 7 = 27
                // bytes.
                if (arr.Length < 9)
                {
                    continue;
                }

                var arr2 = new byte[arr.Length - 8];
                Array.Copy(arr, 8, arr2, 0, arr.Length - 8);
                list2.AddRange(arr2);
            }

            newRows.Add(new FileRow { id = v.Key, bytes = list2.ToArray() });
        }

        // Appends the new bodies and their index entries to the temp files.
        FileBaseHelper.WriteBytes(tempFileDb, tempRows, newRows, true);
    }

    /// <summary>
    /// Заполнить данные по термам
    /// </summary>
    /// <param name="rowInfo"></param>
    /// <returns>true если есть дубликаты id которые надо переиндексировать</returns>
    private bool FillTermInfo(List<FileRowInfo> rowInfo)
    {
        var store = _rowTermInfo;
        var needReindex = false;
        foreach (var value in rowInfo)
        {
            if (value == null)
            {
                continue;
            }

            // All rows are added even after a duplicate is found; one true result is enough to
            // report.
            if (SetValue(store, value.id, value.start, value.size))
            {
                needReindex = true;
            }
        }

        return needReindex;
    }

    public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
    {
        CheckIsReady();
        lock (_sync)
        {
            // Reads by the given positions; holding _sync keeps the read from overlapping a write
            // or a reindex swap.
            return FileBaseHelper.ReadBytes(_fileNameDb, rowInfos);
        }
    }

    public void Read(List<long> ids, Action<List<FileRow>> map)
    {
        CheckIsReady();
        lock (_sync)
        {
            // The store lookup and the map callback both run while _sync is held, so writes and
            // reindex wait until map returns.
            map(_readHandle.Read(_rowTermInfo, ids));
        }
    }

    public void ReadAll(Action<List<FileRow>> map)
    {
        CheckIsReady();
        lock (_sync)
        {
            // Loads the whole data file, then cuts rows out of it using a snapshot of every stored
            // position.
            var bytes = FileBaseHelper.ReadBytes(_fileNameDb);
            var rows = FileBaseHelper.ReadDataFromBytes(bytes, Values.ToList());
            map(rows);
        }
    }

    public byte[] ReadBytesAll()
    {
        CheckIsReady();
        lock (_sync)
        {
            return FileBaseHelper.ReadBytes(_fileNameDb);
        }
    }

    private void CheckIsReady()
    {
        // Set by the constructor for an empty database or by LoadHeaders; cleared again by Close.
        if (!_wasLoad)
        {
            throw new InvalidOperationException("Data is not ready " + _fileNameDb);
        }
    }

    public void LoadHeaders(int size)
    {
        // The outer check avoids the lock once loaded; it is repeated inside because two threads
        // may both pass it.
        if (_wasLoad)
        {
            return;
        }

        bool triggerBackgroundReindex = false;
        lock (_sync)
        {
            if (_wasLoad)
            {
                return;
            }

            if (File.Exists(_fileNameDbRows))
            {
                using (new TimingLog(_localLogger, "Load headers filebase4 incr", 1000))
                {
                    // _size is still 0 after Close or when the constructor found no entries; the
                    // estimate here is capped near int.MaxValue instead of 2,500,000.
                    if (_size == 0)
                    {
                        var fileInfo = new FileInfo(_fileNameDbRows);
                        _size = (int)Math.Min(fileInfo.Length / 24, int.MaxValue - 100); // 24 байта на 1 id
                    }

                    // Adds a margin of 100 entries to the estimate.
                    _size += 100;
                    var rowTermInfo = LoadRowInfos();
                    _rowTermInfo = rowTermInfo;

                    var duplicated = 0;
                    var maxId = Interlocked.Read(ref _maxId);
                    // Counts ids with more than two segments, over ids up to _maxId, which
                    // LoadRowInfos has just recomputed.
                    for (var i = 0L; i <= maxId; i++)
                    {
                        if (rowTermInfo.GetCount(i) > 2)
                        {
                            duplicated++;
                        }
                    }

                    // Over 1,000 such ids sets _needReindex, so Reindex or a non-immediate Close
                    // compacts later.
                    if (duplicated > 1_000)
                    {
                        // фоновый repack запускаем только при большом числе дублей
                        var maxSize = maxId * 2;
                        // A background run also needs entries above twice the highest id, or more
                        // than 30,000 duplicates. Example: maxId 100,000 and 300,000 entries give
                        // _size 300,100 > 200,000, so it starts now.
                        if (_size > maxSize || duplicated > 30_000)
                        {
                            triggerBackgroundReindex = true;
                        }

                        _needReindex = true;
                        _localLogger?.Info($"{_fileNameDb}:Duplicate count:{duplicated}");
                    }
                }
            }

            // Ready is set with or without a rows file; without one the store stays empty.
            _wasLoad = true;
            _state = FileDataBaseState.Ready;
        }

        // Фоновый reindex запускается вне _sync.
        // BackgroundReindexGate не даёт выполнять несколько reindex одновременно.
        if (triggerBackgroundReindex)
        {
            ScheduleBackgroundReindex();
        }
    }

    private void ScheduleBackgroundReindex()
    {
        // Fire-and-forget: the caller does not wait, and Reindex inside may find the flag already
        // cleared and return at once.
        _ = Task.Run(async () =>
        {
            await BackgroundReindexGate.WaitAsync().ConfigureAwait(false);
            try
            {
                Reindex();
            }
            catch (Exception ex)
            {
                // Errors are only logged; the gate is released in finally so later runs can
                // proceed.
                _localLogger?.Error(
                    $"Background reindex failed {_fileNameDb}: {ex.Message}", ex);
            }
            finally
            {
                BackgroundReindexGate.Release();
            }
        });
    }

    private RowPositionStore LoadRowInfos()
    {
        var rowTermInfo = new RowPositionStore();
        // Reset before reading, so _maxId is recomputed from the file rather than kept from the
        // previous store.
        Interlocked.Exchange(ref _maxId, -1);

        // Map is called for each chunk read from the rows file, with size 500 passed to the
        // reader.
        FileBaseHelper.ReadHeaderBytes(_fileNameDbRows, rows => { Map(rowTermInfo, rows); }, size: 500);

        return rowTermInfo;
    }

    private void CloseStream()
    {
        _readHandle?.Close();

        lock (_syncLoad)
        {
            _fileStreamDb?.Close();
            _fileStreamDbRows?.Close();
            _fileStreamDb = null;
            _fileStreamDbRows = null;
        }
    }

    private void Map(RowPositionStore rowTermInfo, byte[] rows)
    {
        // Reinterprets the bytes as longs, dropping a trailing partial long; each entry is three
        // longs (id, start, size).
        Span<long> span = MemoryMarshal.Cast<byte, long>(rows.AsSpan(0, rows.Length & ~7));

        // Example: 48 bytes give 6 longs, two entries; 40 bytes give 5 longs and the file is
        // rejected.
        if (span.Length % 3 != 0)
        {
            _localLogger?.Error($"{_fileNameDb};{span.Length}%3!=0");
            throw new InvalidDataException("Bad file:" + _fileNameDb);
        }

        // AddRows returns the highest id in the chunk, which can only raise _maxId.
        var max = rowTermInfo.AddRows(span, out _);
        UpdateMaxId(max);
    }

    public static void ReadLinesFromBytes(byte[] data, Action<byte[], int, int, ILocalLogger> func,
        ILocalLogger logger = null, int size = 500)
    {
        // Empty input does nothing.
        if (!data.FastAny())
        {
            return;
        }

        // Walks data in blocks of size 24-byte entries and calls func with the data, the entry
        // count, the byte offset and the logger.
        var block = 24 * size;
        long position = 0;
        var length = data.Length;
        while (length > position)
        {
            // The last block gets the remaining entry count. Example: 30,000 bytes, size 500:
            // calls at 0 and 12,000 with 500 entries, then at 24,000 with 250; a trailing partial
            // entry is dropped by the integer division.
            if (length <= block + position)
            {
                block = (int)(length - position);
                size = block / 24;
                func.Invoke(data, size, (int)position, logger);
                return;
            }

            func.Invoke(data, size, (int)position, logger);
            position += block;
        }
    }

    /// <summary>
    /// Кандидаты на мердж отрезков.
    /// Мерджим строки, у которых отрезков &gt;= MergeMinRows и:
    /// - отрезков больше MergeMaxRows,
    /// - либо суммарный размер отрезков кроме первого составляет не менее
    ///   половины размера первого отрезка: len*2 &gt;= firstSize.
    /// </summary>
    internal List<long> GetMergeCandidates(IEnumerable<long> termIds)
    {
        var result = new List<long>();
        // Null input or an unloaded database gives an empty list.
        if (termIds == null || !_wasLoad)
        {
            return result;
        }

        lock (_sync)
        {
            var store = _rowTermInfo;
            foreach (var termId in termIds)
            {
                // The count check skips ids with few segments before their positions are fetched.
                var totalKnown = store.GetCount(termId);
                if (totalKnown < MergeMinRows)
                {
                    continue;
                }

                var positions = store.GetPositions(termId);
                if (positions == null || positions.Count < MergeMinRows)
                {
                    continue;
                }

                // длинные цепочки мерджим без проверки размеров
                if (positions.Count > MergeMaxRows)
                {
                    // Example with the defaults: 40 segments qualify here regardless of sizes.
                    result.Add(termId);
                    continue;
                }

                // размер первого отрезка
                var headSize = positions[0].Size;
                long tailSize = 0;
                for (var i = 1; i < positions.Count; i++)
                {
                    tailSize += positions[i].Size;
                }

                // размера хвоста недостаточно
                if (tailSize * 2 < headSize)
                {
                    // Example: a 1,000-byte head with a 400-byte tail gives 800 < 1,000 and is
                    // skipped; a 500-byte tail gives 1,000 and qualifies.
                    continue;
                }

                result.Add(termId);
            }
        }

        return result;
    }

    /// <summary>
    /// Записать строку, в id которой не надо добавлять старые данные
    /// </summary>
    internal List<FileRowInfo> Write(List<FileRow> values, ICollection<long> resetIds)
    {
        // Without reset ids this is the plain Write.
        if (resetIds == null || resetIds.Count == 0)
        {
            return Write(values);
        }

        if (!values.FastAny())
        {
            return new List<FileRowInfo>(0);
        }

        lock (_sync)
        {
            var fileDb = FileStreamDb;
            var rows = FileStreamDbRows;

            // The data stream is in append mode, so its Length is the offset of the first new
            // body.
            var start = fileDb.Length;

            var rowInfo = new List<FileRowInfo>(values.Count);
            // Three longs (24 bytes) per row, written to the rows file in one call. Example: 3
            // rows give 72 bytes.
            var resultBytes = new byte[values.Count * 24];
            var span = MemoryMarshal.Cast<byte, long>(resultBytes.AsSpan());
            var count = 0;
            foreach (var row in values)
            {
                var bodyBytes = row.bytes;
                fileDb.Write(bodyBytes, 0, bodyBytes.Length);
                var reset = resetIds.Contains(row.id);
                // бит 62 размера помечает сброс старых данных строки
                span[count++] = row.id;
                span[count++] = start;
                // Bit 62 (0x4000000000000000) is far above any int length, so the flag never
                // overlaps the size; the returned FileRowInfo keeps the plain size.
                span[count++] = bodyBytes.Length | (reset ? unchecked((long)0x4000000000000000) : 0);
                rowInfo.Add(new FileRowInfo { id = row.id, start = start, size = bodyBytes.Length });
                start += bodyBytes.Length;
            }

            rows.Write(resultBytes, 0, resultBytes.Length);
            // Both files are flushed to disk in parallel, and the store is updated only after both
            // finish, so new entries point only at flushed bytes.
            var task = Task.Factory.StartNew(() => rows.Flush(true));

            fileDb.Flush(true);

            task.Wait();

            var store = _rowTermInfo;
            bool needReindex = false;
            foreach (var value in rowInfo)
            {
                UpdateMaxId(value.id);
                // The reset flag is passed to the store as well; any true result marks the
                // database for reindex.
                if (store.Add(value.id, value.start, value.size, resetIds.Contains(value.id)))
                {
                    needReindex = true;
                }
            }

            if (needReindex)
            {
                _needReindex = true;
            }

            return rowInfo;
        }
    }

    public List<FileRowInfo> Write(List<FileRow> values)
    {
        if (!values.FastAny())
        {
            return new List<FileRowInfo>(0);
        }

        lock (_sync)
        {
            // The helper appends bodies and entries and returns their positions, which are then
            // added to the store.
            var result = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamDbRows, values);
            var needReindex = false;
            if (result.FastAny() && FillTermInfo(result))
            {
                // есть дублирующиеся строки, их надо переиндексировать
                needReindex = true;
            }

            // Only ever raised here; lowering it is left to Reindex.
            if (needReindex)
            {
                _needReindex = true;
            }

            return result;
        }
    }

    public void Dispose() => CloseStream();

    public IEnumerable<FileRowPositionInfo> Values
    {
        get
        {
            // The snapshot is taken when enumeration starts and no lock is held, so a later swap
            // of the store does not affect a running enumeration.
            var store = _rowTermInfo;
            var length = store.Length;
            for (long id = 0; id < length; id++)
            {
                var value = store.MapRowPosition(id);
                if (value != null)
                {
                    yield return value;
                }
            }
        }
    }

    public void Close(bool immediately = false)
    {
        if (!immediately) // при перезагрузке не делаем ничего лишнего
        {
            // Compacts first unless closing immediately; Reindex returns at once when nothing is
            // pending.
            Reindex(); // если надо перестроить (сжать) данные — сделаем сейчас
        }

        lock (_sync)
        {
            // After this every read throws until LoadHeaders runs again; _size 0 makes LoadHeaders
            // re-estimate it from the rows file.
            _rowTermInfo = new RowPositionStore();
            Interlocked.Exchange(ref _maxId, -1);
            _wasLoad = false;
            CloseStream();
            _state = FileDataBaseState.Empty;
            _size = 0;
        }
    }
}
