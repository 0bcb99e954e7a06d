/*
 * Keeps an in-memory table, indexed by row id, of where each id's pieces sit in an append-only
 * data file. It stores that table as 24-byte records (id, start and size as three longs) in a
 * companion .brow file. LoadHeadersAsync rebuilds the table from that file. WriteAsync appends
 * data and records, then merges the new positions into the table through SetValueAsync. A reindex
 * rewrites both files so that each id's pieces become one merged row, then reloads the table. One
 * non-reentrant SemaphoreSlim guards resizing, reindexing and most reads, so members that hold it
 * release it before calling others that wait on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Searcher.IndexContainers;

namespace Bralanor.Search.Core.FileDataBases;

using Bralanor.Search.Core.FileDataBases.Interfaces;

internal sealed class FileDb5Incremental : IFileDataBaseV41, IDisposable
{
    private readonly ILocalLogger _localLogger;
    private readonly string _fileNameDb;
    private readonly string _fileNameDbRows;
    private FileStream _fileStreamDb;
    private FileStream _fileStreamDbRows;
    private bool _wasLoad;
    private readonly object _syncLoad = new object();
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Slot id holds a flat list of start, size pairs for that id's pieces in the data file: Count
    /// 2 means one piece, Count 4 means two, and a null or empty slot means the id is absent.
    /// </summary>
    private List<long>[] _rowTermInfo = Array.Empty<List<long>>();
    private FileDataBaseState _state;
    /// <summary>
    /// Number of 24-byte records in the .brow file at construction; it is used to presize the table
    /// on load.
    /// </summary>
    private long _size;
    /// <summary>
    /// True while ResizeSync swaps in a larger array; SetValueAsync then reads existing slots under
    /// the semaphore.
    /// </summary>
    private bool _startResize;

    public FileDb5Incremental(string directory, string name, ILocalLogger? localLogger)
    {
        _localLogger = localLogger;
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        _fileNameDb = GetFileNameDb(directory, name);

        _fileNameDbRows = Path.Combine(directory, name + ".brow");
        if (File.Exists(_fileNameDbRows))
        {
            var fileinfo = new FileInfo(_fileNameDbRows);
            // Each record is three longs, so a 2400-byte file gives 100 records.
            _size = (int)(fileinfo.Length / 24);
        }
        else
        {
            // With no records file there is nothing to load, so the instance starts ready and
            // empty.
            _wasLoad = true;
            _state = FileDataBaseState.Ready;
        }
    }

    private static string GetFileNameDb(string directory, string name)
    {
        return Path.Combine(directory, name + ".bidb");
    }

    public static bool IsExists(string directory, string name)
    {
        return File.Exists(GetFileNameDb(directory, name));
    }

    public FileDataBaseState State => _state;

    private FileStream FileStreamDb
    {
        get
        {
            // Double-checked locking opens the write-only append stream once, on first write. It
            // shares read, write and delete access so readers and the file swap during a reindex
            // can work alongside it.
            if (_fileStreamDb == null)
            {
                lock (_syncLoad)
                {
                    if (_fileStreamDb == null)
                    {
                        _fileStreamDb =
                            new FileStream(_fileNameDb, FileMode.Append, FileAccess.Write,
                                FileShare.Read | FileShare.Write | FileShare.Delete);
                    }
                }
            }

            return _fileStreamDb;
        }
    }

    private FileStream FileStreamDbRows
    {
        get
        {
            if (_fileStreamDbRows == null)
            {
                lock (_syncLoad)
                {
                    if (_fileStreamDbRows == null)
                    {
                        _fileStreamDbRows =
                            new FileStream(_fileNameDbRows, FileMode.Append, FileAccess.Write,
                                FileShare.Read | FileShare.Write | FileShare.Delete);
                    }
                }
            }

            return _fileStreamDbRows;
        }
    }

    public bool ContainsKey(long id)
    {
        if (id >= _rowTermInfo.Length)
        {
            return false;
        }

        // For a null slot the lifted comparison yields false.
        return _rowTermInfo[id]?.Count > 0;
    }

    public FileRowPositionInfo this[long id]
    {
        get
        {
            if (id >= _rowTermInfo.Length)
            {
                return null;
            }

            var value = _rowTermInfo[id];
            if (value == null || value.Count == 0)
            {
                return null;
            }

            var items = FileBaseHelper.Map(value, 0);
            items.id = id;

            return items;
        }
        set
        {
            if (value != null)
            {
                // Flattens the pieces into start, size pairs, the layout the table stores, and
                // blocks until the merge finishes; a null value is ignored.
                var items = new List<long>(value.items.Count);
                foreach (var item in value.items)
                {
                    items.Add(item.start);
                    items.Add(item.size);
                }

                SetValueAsync(id, items).Wait();
            }
        }
    }

    /// <summary>
    /// Highest id ever stored or loaded. Count reports this value, not the number of occupied
    /// slots.
    /// </summary>
    private long _maxId = 0;

    private async Task SetValueAsync(long id, List<long> items)
    {
        if (id > _maxId)
        {
            _maxId = id;
        }

        // A missing slot needs the array grown and the slot installed under the semaphore; an
        // existing slot only needs its list appended to.
        var needFillSync = _rowTermInfo.Length <= id || _rowTermInfo[id] == null;

        List<long> value;
        if (!needFillSync && _startResize)
        {
            // While a resize is copying slots, the slot is read under the semaphore so it comes
            // from the settled array.
            await _semaphore.WaitAsync();
            try
            {
                value = _rowTermInfo[id];
            }
            finally
            {
                _semaphore.Release();
            }
        }
        else
        {
            if (needFillSync)
            {
                await ResizeAsync(id);

                await _semaphore.WaitAsync();
                try
                {
                    // Rechecked under the semaphore because another caller may have installed the
                    // slot since the first test. The first caller stores its own list, and later
                    // callers fall through and append.
                    if (_rowTermInfo.Length <= id || _rowTermInfo[id] == null)
                    {
                        value = items;
                        _rowTermInfo[id] = value;
                        return;
                    }

                    value = _rowTermInfo[id];
                }
                finally
                {
                    _semaphore.Release();
                }
            }
            else
            {
                value = _rowTermInfo[id];
            }
        }

        // The list object itself is the lock, so writers to the same id run one at a time while
        // other ids proceed. ResizeSync copies list references, so the lock still holds across a
        // resize.
        lock (value)
        {
            value.AddRange(items);
        }
    }

    private async Task ResizeAsync(long id)
    {
        if (id >= _rowTermInfo.Length)
        {
            await _semaphore.WaitAsync();
            try
            {
                ResizeSync(id);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    private void ResizeSync(long id)
    {
        if (id >= _rowTermInfo.Length)
        {
            // Growth: an empty table gets id + 100 slots (id 5 gives 105), ids above one million
            // grow by 20 percent (2,000,000 gives 2,400,000), and other ids double (id 500 gives
            // 1000), so the new array always has room for id.
            _startResize = true;
            long newSize = _rowTermInfo.Length;
            if (newSize == 0)
            {
                newSize = id + 100;
            }
            else if (id > 1000000)
            {
                newSize = (int)(id * 1.2f);
            }
            else
            {
                newSize = id * 2;
            }

            var value = new List<long>[newSize];
            // Only references are copied, so lists already held by writers remain the stored ones.
            for (int i = 0; i < _rowTermInfo.Length; i++)
            {
                if (_rowTermInfo[i] != null)
                {
                    value[i] = _rowTermInfo[i];
                }
            }

            _rowTermInfo = value;
            _startResize = false;
        }
    }

    public long Count => _maxId;

    private bool _needReindex = false;

    public async Task ReindexAsync()
    {
        // The first check skips the semaphore so the common case returns at once; the recheck
        // under it catches a reindex finished by another caller in the meantime.
        if (_needReindex)
        {
            await _semaphore.WaitAsync();
            try
            {
                if (!_needReindex || _state == FileDataBaseState.Reindex)
                {
                    return;
                }

                _state = FileDataBaseState.Reindex;
                try
                {
                    await ReindexLocalAsync();

                    _needReindex = false;
                }
                finally
                {
                    // State returns to Ready even if reindexing throws; _needReindex then stays
                    // true, so a later call tries again.
                    _state = FileDataBaseState.Ready;
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    private async Task ReindexLocalAsync()
    {
        if (_rowTermInfo.FastAny())
        {
            int size = _rowTermInfo.Length;

            _localLogger?.Info("Reindex Start:" + _fileNameDb);
            string tempFileDb = _fileNameDb + ".tmp";
            string tempRows = _fileNameDbRows + ".tmp";

            if (File.Exists(tempFileDb))
            {
                File.Delete(tempFileDb);
            }

            if (File.Exists(tempRows))
            {
                File.Delete(tempRows);
            }
            var values = new List<FileRowPositionInfo>();
            int count = 0;
            int to = _rowTermInfo.Length;

            // The whole data file is read into memory once, and every batch slices its rows from
            // this snapshot.
            var bytes = await FileBaseHelper.ReadBytesAsync(_fileNameDb);

            for (var index = 0; index < _rowTermInfo.Length; index++)
            {
                var val = _rowTermInfo[index];
                if (val != null && val.Count != 0)
                {
                    var item = FileBaseHelper.Map(val, 0);
                    item.id = index;
                    values.Add(item);

                    if (++count % 20000 == 0)
                    {
                        _localLogger?.Info($"Reindex :{_fileNameDb}: from:{count} to:{to}");
                    }

                    // Pieces are flushed to the temp files in batches of about 1100 ids, which
                    // bounds the rows held in memory at once.
                    if (values.Count > 1100)
                    {
                        await SaveReindexAsync(bytes, values, tempFileDb, tempRows);
                        values.Clear();
                    }
                }
            }

            if (values.FastAny())
            {
                await SaveReindexAsync(bytes, values, tempFileDb, tempRows);
            }

            // The current files are copied to .back first so they can be restored if overwriting
            // them with the temp files fails midway.
            var fileDbBack = _fileNameDbRows + ".back";
            var fileDbBackIndex = _fileNameDb + ".back";

            // The append streams are reopened on the next write so their offsets match the new files.
            _fileStreamDb?.Close();
            _fileStreamDbRows?.Close();
            _fileStreamDb = null;
            _fileStreamDbRows = null;

            var backedUp = false;
            try
            {
                File.Copy(_fileNameDbRows, fileDbBack, true);
                File.Copy(_fileNameDb, fileDbBackIndex, true);
                backedUp = true;

                File.Copy(tempRows, _fileNameDbRows, true);
                File.Copy(tempFileDb, _fileNameDb, true);
            }
            catch (Exception)
            {
                // Backups left from an earlier run must not replace the current files.
                if (backedUp)
                {
                    File.Copy(fileDbBack, _fileNameDbRows, true);
                    File.Copy(fileDbBackIndex, _fileNameDb, true);
                }
            }
            finally
            {
                if (File.Exists(tempRows))
                {
                    File.Delete(tempRows);
                }

                if (File.Exists(tempFileDb))
                {
                    File.Delete(tempFileDb);
                }
            }

            // The caller still holds the semaphore, so the table is rebuilt directly from the
            // replaced records file; size + 100 keeps the old capacity.
            _rowTermInfo = new List<long>[size + 100];

            await LoadHeadersAsync(_fileNameDbRows);
        }
    }

    private async Task SaveReindexAsync(byte[] bytes, List<FileRowPositionInfo> values, string tempFileDb, string tempRows)
    {
        // Slices each listed piece out of the data snapshot; the overload below then groups the
        // pieces by id.
        var rows = FileBaseHelper.ReadDataFromBytes(bytes, values);
        await SaveReindexAsync(tempFileDb, tempRows, rows);
    }

    private static async Task SaveReindexAsync(string tempFileDb, string tempRows, List<FileRow> rows)
    {
        // All pieces of one id are merged into one serialized row by TermDocumentContainer; ids
        // whose result is null or empty are left out of the rewritten files.
        var grouped = rows.GroupBy(x => x.id).ToList();
        var items = new List<FileRow>(grouped.Count);
        foreach (var group in grouped)
        {
            var value = TermDocumentContainer.Serialize(group);
            if (!string.IsNullOrEmpty(value))
            {
                items.Add(new FileRow() { id = group.Key, bytes = Encoding.UTF8.GetBytes(value) });
            }
        }

        await FileBaseHelper.WriteAsync(tempFileDb, tempRows, items);
    }

    private void FillTermInfo(List<FileRowInfo> rowInfo)
    {
        var rows = rowInfo.OrderByDescending(s => s.id).GroupBy(x => x.id).ToList();
        // Runs outside the semaphore because each SetValueAsync may wait on it. An exception is
        // logged and rethrown, and Parallel.ForEach surfaces it as an AggregateException.
        Parallel.ForEach(rows, row =>
        {
            try
            {
                var items = new List<long>(row.Count());
                foreach (var item in row)
                {
                    items.Add(item.start);
                    items.Add(item.size);
                }

                SetValueAsync(row.Key, items).Wait();
            }
            catch (Exception e)
            {
                _localLogger?.Error(e.ToString());
                throw;
            }
        });
    }

    public async Task<List<FileRow>> ReadAsync(List<FileRowPositionInfo> rowInfos)
    {
        // Reads by explicit positions without taking the semaphore; it throws until headers have
        // been loaded or the instance has been closed.
        CheckIsReady();

        return await FileBaseHelper.ReadAsync(_fileNameDb, rowInfos);
    }

    private void CheckIsReady()
    {
        if (!_wasLoad)
        {
            throw new InvalidOperationException("Data is not ready " + _fileNameDb);
        }
    }

    public async Task ReadAsync(List<long> ids, Action<List<FileRow>> map)
    {
        await _semaphore.WaitAsync();
        try
        {
            // The semaphore is held while map runs, so map must not call members that wait on it,
            // or it will deadlock.
            map(await FileBaseHelper.ReadAsync(_fileNameDb, _rowTermInfo, ids));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task ReadAllAsync(Action<List<FileRow>> map)
    {
        await _semaphore.WaitAsync();
        try
        {
            var bytes = await FileBaseHelper.ReadBytesAsync(_fileNameDb);

            var rows = FileBaseHelper.ReadDataFromBytes(bytes, _rowTermInfo);
            map(rows);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<byte[]> ReadBytesAllAsync()
    {
        return await FileBaseHelper.ReadBytesAsync(_fileNameDb);
    }

    public async Task LoadHeadersAsync(int size)
    {
        if (_wasLoad)
        {
            return;
        }

        await _semaphore.WaitAsync();
        try
        {
            using (new TimingLog(_localLogger, "Load headers filebase5 incr", 1000))
            {
                // The table gets _size + 100 slots, and the first _size slots get empty lists so
                // records for those ids append to them; 100 records give 200 slots, with 100
                // prefilled.
                _rowTermInfo = new List<long>[_size + 100];
                Parallel.For(0, _size, i =>
                {
                    _rowTermInfo[i] = new List<long>(2);
                });

                // Records are fed to MapSync in chunks of 3000, which is 72000 bytes.
                await ReadLinesAsync(_fileNameDbRows, MapSync, size: 3000);

                var numberTwo = 0;
                for (int i = 0; i < _size; i++)
                {
                    // A count above 2 means the id has more than one piece; more than 100 such ids
                    // schedule a compacting reindex.
                    if (_rowTermInfo[i]?.Count > 2)
                    {
                        ++numberTwo;
                    }
                }

                if (numberTwo > 100)
                {
                    _needReindex = true;
                }
            }
        }
        finally
        {
            _semaphore.Release();
        }

        // Called after the semaphore is released because ReindexAsync waits on it itself.
        await ReindexAsync();
        _wasLoad = true;
        _state = FileDataBaseState.Ready;
    }

    private async Task LoadHeadersAsync(string fileNameInfo)
    {
        await ReadLinesAsync(fileNameInfo, MapSync, size: 3000);
    }

    private void MapSync(byte[] rows)
    {
        var val = UnsafeMappingHelper.MapLong(rows);
        // Records are walked as triples (id, start, size); the bound val.Length - 2 keeps i + 2
        // inside the array.
        int iters = val.Length - 2;
        for (int i = 0; i < iters; i += 3)
        {
            var index = val[i];
            if (index > _maxId)
            {
                _maxId = index;
            }

            if (!(_rowTermInfo.Length > index))
            {
                // ResizeSync is called without waiting on the semaphore because MapSync runs only
                // from loads that already hold it.
                ResizeSync(index);
            }

            var rowTermIndex = _rowTermInfo[index];
            if (rowTermIndex == null)
            {
                _rowTermInfo[index] = new List<long>()
                {
                    val[i + 1],
                    val[i + 2]
                };
            }
            else
            {
                rowTermIndex.Add(val[i + 1]);
                rowTermIndex.Add(val[i + 2]);
            }
        }
    }

    

    /// <summary>
    /// Чтение строк по 24 байта
    /// </summary>
    public static async Task ReadLinesAsync(string fileName, Action<byte[]> func, ILocalLogger logger = null, int size = 3000)
    {
        if (!File.Exists(fileName))
        {
            return;
        }

        using (var stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            var len = stream.Length;
            int n = 24 * size;
            var bytes = new byte[n];
            long i = 0;
            // Example: 5000 records are 120000 bytes. The first pass reads 72000; the remaining
            // 48000 then fit within n + i, so they are read into an exact-size buffer, handed on,
            // and the method returns.
            while (len > i)
            {
                if (len <= n + i)
                {
                    n = (int)(len - i);
                    bytes = new byte[n];
                    await stream.ReadAsync(bytes, 0, bytes.Length);
                    size = bytes.Length / 24;
                    func(bytes);
                    return;
                }

                await stream.ReadAsync(bytes, 0, bytes.Length);
                // func receives a copy because bytes is reused for the next chunk.
                var res = bytes.ToArray();
                func(res);
                i += n;
            }
        }
    }

    public async Task<List<FileRowInfo>> WriteAsync(List<FileRow> values)
    {
        await _semaphore.WaitAsync();
        List<FileRowInfo> rowInfo;
        try
        {
            // Any write marks the files for a reindex, which ReindexAsync or a non-immediate Close
            // performs.
            _needReindex = true;
            rowInfo = await FileBaseHelper.WriteFileRowsAsync(FileStreamDb, FileStreamDbRows, values);
        }
        finally
        {
            _semaphore.Release();
        }

        // The table is updated after the semaphore is released because SetValueAsync may wait on
        // it.
        if (rowInfo.FastAny())
        {
            FillTermInfo(rowInfo);
        }

        return rowInfo;
    }

    public void Dispose()
    {
        CloseStream();
    }

    public IEnumerable<FileRowPositionInfo> Values
    {
        get
        {
            for (int i = 0; i < _rowTermInfo.Length; i++)
            {
                var val = _rowTermInfo[i];
                if (val != null && val.Count > 0)
                {
                    yield return FileBaseHelper.Map(val, i);
                }
            }
        }
    }

    public void Close(bool immediately = false)
    {
        // Unless closing immediately, pending writes are compacted before the table is dropped.
        if (!immediately && _needReindex)
        {
            ReindexAsync().Wait();
            _needReindex = false;
        }

        _semaphore.Wait();
        try
        {
            _rowTermInfo = Array.Empty<List<long>>();
            CloseStream();

            // _wasLoad stays true so ReadAsync does not throw, and the state becomes Empty with an
            // empty table.
            _wasLoad = true;
            _state = FileDataBaseState.Empty;
            _size = 0;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private void CloseStream()
    {
        // Also empties the table, so Dispose leaves no positions in memory.
        _rowTermInfo = Array.Empty<List<long>>();
        _fileStreamDb?.Close();
        _fileStreamDbRows?.Close();

        _fileStreamDb = null;
        _fileStreamDbRows = null;
    }
}
