/*
 * Stores variable-length rows keyed by a long id in an append-only data file (.bidb), with a
 * position index (.brow) of 24-byte records (id, start, size) next to it. Writes append to both
 * files through lazily opened streams and add the returned positions to an in-memory
 * RowPositionStore; reads turn ids into positions and then read the bytes. When a .bsorted marker
 * shows the index is strictly ascending, LoadHeaders memory-maps the index and binary-searches it
 * instead of loading it, which is lazy mode. Out-of-order or duplicate ids set a reindex flag, and
 * Reindex rewrites both files through temporary copies and swaps them in. Reads through the
 * position-list Read overload throw until headers are loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Searcher.IndexContainers;

namespace Bralanor.Search.Core.FileDataBases
{
    /// <summary>
    /// Writes, id reads, reloads and close run under _sync; _rowTermInfo is replaced as a whole
    /// rather than cleared, so methods copy it to a local before using it.
    /// </summary>
    internal sealed class FileDb4Incremental : IFileDataBaseV4, IDisposable
    {
        private readonly ILocalLogger _localLogger;
        private readonly string _fileNameDb;
        private readonly string _fileNameDbRows;
        private readonly FileReadHandle _readHandle;
        private readonly object _syncLoad = new object();
        private FileStream _fileStreamDb;
        private FileStream _fileStreamDbRows;
        /// <summary>
        /// Read(List&lt;FileRowPositionInfo&gt;) checks this flag through CheckIsReady. It becomes
        /// true once headers load, or at construction when no row file exists yet.
        /// </summary>
        bool _wasLoad = false;
        FileDataBaseState _state;
        /// <summary>
        /// Holds the number of whole 24-byte records in the row file at construction; Close sets it
        /// back to zero.
        /// </summary>
        long _size = 0;

        readonly object _sync = new object();
        /// <summary>
        /// Volatile because Reindex, EnsureFullLoad, Close and CloseStream swap in a new store
        /// while other threads may be reading the old one.
        /// </summary>
        volatile RowPositionStore _rowTermInfo = new RowPositionStore();

        //LazyMap
        private const int RowSize = 24;  // id, start, size (3 * Int64)
        /// <summary>
        /// 64L &lt;&lt; 20 is 67,108,864 bytes, about 2.8 million index rows appended after the
        /// marker was written; a longer tail falls back to a full header load.
        /// </summary>
        private const long MaxTailCheckBytes = 64L << 20; // largest floating tail allowed to be validated at open

        private readonly string _fileNameSortedMarker; // file name.bsorted =  sorted index
        private MemoryMappedFile _sortedMap;
        private MemoryMappedViewAccessor _sortedView;
        /// <summary>
        /// Number of 24-byte records in the mapped view, used as the binary search's upper bound.
        /// </summary>
        private long _sortedRows;
        private volatile bool _lazy;                   // true = use memory-mapped index
        /// <summary>
        /// True only while the row file is known to be strictly ascending with no duplicate ids;
        /// Close writes a marker only in that case.
        /// </summary>
        private volatile bool _sortedValid;
        /// <summary>
        /// Highest id seen so far, raised without locks by UpdateMaxId. Count returns it, and Write
        /// compares new batches against it.
        /// </summary>
        private long _maxId;
        /// <summary>
        /// Set by LoadHeaders (more than 100 duplicates), by out-of-order writes and by a failed
        /// swap; read by Reindex and Close.
        /// </summary>
        private bool _needReindex;

        /// <summary>
        /// Creates the directory if needed. With no row file there is nothing to load, so the
        /// instance is Ready at once; otherwise LoadHeaders must run first. A 2,400-byte row file
        /// gives _size 100.
        /// </summary>
        public FileDb4Incremental(string directory, string name, ILocalLogger localLogger = null)
        {
            _localLogger = localLogger;
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            _fileNameDb = GetFileNameDb(directory, name);
            _readHandle = new FileReadHandle(_fileNameDb);
            _fileNameDbRows = Path.Combine(directory, name + ".brow");
            _fileNameSortedMarker = Path.Combine(directory, name + ".bsorted");

            if (File.Exists(_fileNameDbRows))
            {
                var fileInfo = new FileInfo(_fileNameDbRows);
                _size = (int)(fileInfo.Length / RowSize);
            }
            else
            {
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

        public bool ContainsKey(long id)
        {
            // In lazy mode the in-memory store holds only rows written since the file was opened,
            // so a miss there still has to be checked against the mapped index.
            return _rowTermInfo.Contains(id) || TryFindSorted(id, out _, out _);
        }

        public FileRowPositionInfo this[long id] // fallback to index
        {
            // When not lazy, the store's answer is final, and null means the id is absent. In lazy
            // mode a hit in the mapped index is wrapped as a single FileRowInfo with that record's
            // start and size.
            get
            {
                var infos = _rowTermInfo.MapRowPosition(id);
                if (infos != null || !_lazy)
                {
                    return infos;
                }

                return TryFindSorted(id, out var start, out var size)
                    ? new FileRowPositionInfo { id = id, items = new List<FileRowInfo> { new FileRowInfo { id = id, start = start, size = size } } }
                    : null;
            }
            set
            {
                // The setter only adds positions to the store and raises _maxId; it writes nothing
                // to disk. A null value or null items list is ignored.
                if (value?.items == null)
                    return;
                var rowTermInfo = _rowTermInfo;
                foreach (var v in value.items)
                {
                    if (v == null)
                        continue;
                    SetValue(rowTermInfo, id, v.start, v.size);
                }
            }
        }

        private void SetValue(RowPositionStore rowTermInfo, long id, long start, int size)
        {
            UpdateMaxId(id);
            rowTermInfo.Add(id, start, size);
        }

        // max id race

        private void UpdateMaxId(long id)
        {
            // This is a compare-and-swap loop that only ever raises the value. If _maxId is 5 and
            // two threads offer 7 and 9, the thread whose CompareExchange fails reads again and
            // stops once the stored value is at least its own id, so the result is 9 in either
            // order.
            long m;
            while ((m = Interlocked.Read(ref _maxId)) < id)
            {
                if (Interlocked.CompareExchange(ref _maxId, id, m) == m)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// This is the highest id, not the number of rows: ids 0 and 5 give 5, and an empty
        /// database gives 0.
        /// </summary>
        public long Count => Interlocked.Read(ref _maxId);
        public void Reindex()
        {
            // An unlocked pre-check; the flag is tested again under the lock.
            if (!_needReindex)
            {
                return;
            }

            lock (_sync)
            {
                // The state check keeps a second entry from starting while a reindex is running.
                // The flag is cleared before the work, so a failed swap inside ReindexLocal can
                // set it again.
                if (!_needReindex || _state == FileDataBaseState.Reindex)
                {
                    return;
                }
                _state = FileDataBaseState.Reindex;
                _needReindex = false;
                try
                {
                    ReindexLocal();
                }
                finally
                {
                    // State returns to Ready even when ReindexLocal throws.
                    _state = FileDataBaseState.Ready;
                }
            }
        }
        private void ReindexLocal()
        {
            // This rebuild walks ids through the dictionary store, so lazy mode must end first.
            // The marker is deleted because the files are about to change.
            EnsureFullLoad();
            TryDeleteSortedMarker();
            var rows = _rowTermInfo;

            // With no rows there is nothing to rewrite, but the marker is already gone and the
            // streams stay open.
            if (rows.Count == 0)
                return;

            _localLogger?.Info("Reindex Start:" + _fileNameDb);

            // Any temp files left by an earlier run are removed so the rebuild starts from empty
            // files.
            var tempFileDb = _fileNameDb + ".tmp";
            var tempRows = _fileNameDbRows + ".tmp";
            if (File.Exists(tempFileDb))
                File.Delete(tempFileDb);
            if (File.Exists(tempRows))
                File.Delete(tempRows);

            var values = new List<FileRowPositionInfo>();
            var counter = 0;
            var i = rows.Length;
            // The whole data file is read into memory once, and every batch is sliced from this
            // same buffer.
            var bytes = FileBaseHelper.ReadBytes(_fileNameDb);
            for (long id = 0; id < i; id++)
            {
                var row = rows.MapRowPosition(id);
                if (row != null)
                {
                    values.Add(row);
                    counter++;
                    if (counter % 20000 == 0)
                    {
                        _localLogger?.Info($"Reindex :{_fileNameDb}: from:{counter} to:{i}");
                    }

                    // Rows are flushed in batches: a batch is written once it reaches 1,101
                    // entries, and any remainder is written after the loop. Every batch goes to
                    // the same temp paths.
                    if (values.Count > 1100)
                    {
                        SaveReindex(bytes, values, tempFileDb, tempRows);
                        values.Clear();
                    }
                }
            }

            if (values.FastAny())
            {
                SaveReindex(bytes, values, tempFileDb, tempRows);
            }

            var backupRows = _fileNameDbRows + ".back";
            var backupDb = _fileNameDb + ".back";
            var backedUp = false;
            var failed = false;
            // The append streams are closed so the next write reopens them at the new end.
            _fileStreamDb?.Close();
            _fileStreamDbRows?.Close();
            _fileStreamDb = null;
            _fileStreamDbRows = null;
            _readHandle.Close();
            try
            {
                // The backups are taken before the temp files overwrite the live ones. backedUp
                // records whether restoring from them is possible.
                File.Copy(_fileNameDbRows, backupRows, true);
                File.Copy(_fileNameDb, backupDb, true);
                backedUp = true;
                File.Copy(tempRows, _fileNameDbRows, true);
                File.Copy(tempFileDb, _fileNameDb, true);
            }
            catch (Exception e)
            {
                failed = true;
                _localLogger?.Warn(_fileNameDb + ": reindex copy failed: " + e.Message);
                // If a copy fails after the backups were taken, both live files are restored
                // from them.
                if (backedUp)
                {
                    File.Copy(backupRows, _fileNameDbRows, true);
                    File.Copy(backupDb, _fileNameDb, true);
                }
            }
            finally
            {
                // Temp files are removed whether the swap succeeded or not.
                if (File.Exists(tempRows))
                    File.Delete(tempRows);
                if (File.Exists(tempFileDb))
                    File.Delete(tempFileDb);
            }

            if (failed)
            {
                // A failed swap leaves the old files in place, restored from backup when a backup
                // exists, and flags another attempt.
                _needReindex = true;
                return;
            }

            // The rewritten index is loaded again. A marker is written only when it is strictly
            // ascending with no duplicates.
            _rowTermInfo = LoadRowInfos(_fileNameDbRows, out var ascending);
            _sortedValid = ascending && _rowTermInfo.DuplicateIdCount == 0;
            if (_sortedValid)
            {
                WriteSortedMarker();
            }
        }

        private void SaveReindex(byte[] bytes, List<FileRowPositionInfo> values, string tempFileDb, string tempRows)
        {
            var data = FileBaseHelper.ReadDataFromBytes(bytes, values);
            SaveReindex(tempFileDb, tempRows, data);
        }

        /// <summary>
        /// Rows are grouped by id, and each group is serialized by TermDocumentContainer into a
        /// single UTF-8 row, so several stored rows for one id become one. An id whose
        /// serialization is empty is dropped.
        /// </summary>
        private static void SaveReindex(string tempFileDb, string tempRows, List<FileRow> data)
        {
            var datas = data.GroupBy(x => x.id).ToList();
            var values = new List<FileRow>(datas.Count);

            foreach (var v in datas)
            {
                var text = TermDocumentContainer.Serialize(v);
                if (string.IsNullOrEmpty(text))
                    continue;

                values.Add(new FileRow { id = v.Key, bytes = System.Text.Encoding.UTF8.GetBytes(text) });
            }

            FileBaseHelper.Write(tempFileDb, tempRows, values);
        }

        private void FillTermInfo(List<FileRowInfo> rowInfo)
        {
            // Positions are grouped by id after a descending sort. Each one goes through SetValue,
            // so _maxId also rises.
            var datas = rowInfo.OrderByDescending(s => s.id).GroupBy(x => x.id).ToList();
            var rowTermInfo = _rowTermInfo;
            foreach (var item in datas)
            {
                foreach (var v in item)
                {
                    SetValue(rowTermInfo, item.Key, v.start, v.size);
                }
            }
        }

        public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
        {
            CheckIsReady();

            // Positions are read straight from the data file by path; no lock is taken.
            return FileBaseHelper.Read(_fileNameDb, rowInfos);
        }

        private void CheckIsReady()
        {
            if (!_wasLoad)
            {
                throw new InvalidOperationException("Data is not ready " + _fileNameDb);
            }
        }

        public void Read(List<long> ids, Action<List<FileRow>> map)
        {
            // The whole lookup and the map callback run while _sync is held, so writers and other
            // readers wait until map returns.
            lock (_sync)
            {
                var source = _rowTermInfo;
                if (_lazy) // should read data if it is lazy 
                {
                    // In lazy mode only the requested ids are resolved, through the indexer (store
                    // first, then binary search), into a temporary store, so the full index is
                    // never loaded.
                    source = new RowPositionStore();
                    foreach (var id in ids)
                    {
                        var r = this[id];
                        if (r?.items != null)
                            foreach (var v in r.items)
                            {
                                if (v != null)
                                {
                                    source.Add(id, v.start, v.size);
                                }
                            }
                    }
                }

                var result = _readHandle.Read(source, ids);
                map.Invoke(result);
            }
        }

        public void ReadAll(Action<List<FileRow>> map)
        {
            lock (_sync)
            {
                // Values forces a full index load, which ends lazy mode, and the entire data file
                // is read into memory.
                var bytes = FileBaseHelper.ReadBytes(_fileNameDb);
                var rows = FileBaseHelper.ReadDataFromBytes(bytes, Values.ToList());
                map.Invoke(rows);
            }
        }

        public byte[] ReadBytesAll()
        {
            return FileBaseHelper.ReadBytes(_fileNameDb);
        }

        public void LoadHeaders(int size)
        {
            // An unlocked pre-check; it is repeated under the lock.
            if (_wasLoad)
            {
                return;
            }

            lock (_sync)
            {
                if (_wasLoad)
                {
                    return;
                }

                // Fast path: a valid marker lets the index stay memory-mapped, and nothing is
                // loaded into the store.
                if (TryOpenSorted()) // LazyMap
                {
                    _wasLoad = true;
                    _state = FileDataBaseState.Ready;

                    return;
                }

                using (new TimingLog(_localLogger, "Load headers filebase4 incr", 1000))
                {
                    var rowInfos = LoadRowInfos(_fileNameDbRows, out var ascending);
                    _rowTermInfo = rowInfos;


                    var duplicates = rowInfos.DuplicateIdCount;
                    // more than 100 duplicates indicate that reindexing is needed
                    if (duplicates > 100)
                    {
                        _needReindex = true;
                    }

                    _sortedValid = ascending && duplicates == 0;
                    if (_sortedValid)
                    {
                        WriteSortedMarker();  // LazyMap
                    }
                }
            }

            // Reindex runs after the lock is released and takes _sync itself; it is a no-op unless
            // the duplicate threshold was crossed. _wasLoad is set only afterwards, so a reindex
            // that throws leaves loading incomplete.
            Reindex();
            _wasLoad = true;
            _state = FileDataBaseState.Ready;
        }

        private RowPositionStore LoadRowInfos(string fileNameInfo)
        {
            return LoadRowInfos(fileNameInfo, out _);
        }

        /// <summary>
        /// previous is carried across chunks, so ordering is checked over the whole file. Equal ids
        /// count as unordered: ids 3, 5, 5 give ascending false. The span is trimmed to whole
        /// 24-byte records before ids are read.
        /// </summary>
        private RowPositionStore LoadRowInfos(string fileNameInfo, out bool ascending)
        {
            var rowTermInfo = new RowPositionStore();

            long previous = long.MinValue;
            var sorted = true;
            // regardless of the file size, the whole row index would be in memory
            ReadLinesSync(fileNameInfo, rows =>
            {
                var span = System.Runtime.InteropServices.MemoryMarshal
                    .Cast<byte, long>(rows.AsSpan(0, rows.Length - rows.Length % RowSize));
                for (int i = 0; i + 2 < span.Length; i += 3)  // id coordinates stride 3, start at 0
                {
                    if (span[i] <= previous) sorted = false;
                    previous = span[i];
                }
                MapSync(rowTermInfo, rows);
            });
            ascending = sorted;

            return rowTermInfo;
        }

        // LazyMap, When sorted, a traversal key is sufficient, because the position is quickly found.  
        private bool TryOpenSorted()
        {
            try
            {
                // Every early return and caught exception leads LoadHeaders to the full in-memory
                // load.
                if (!File.Exists(_fileNameSortedMarker) || !File.Exists(_fileNameDbRows))
                {
                    return false;
                }

                var marker = File.ReadAllBytes(_fileNameSortedMarker);
                if (marker.Length < 16)
                {
                    return false;
                }

                var coveredLength = BitConverter.ToInt64(marker, 0);
                long previousId = BitConverter.ToInt64(marker, 8);

                var totalLength = new FileInfo(_fileNameDbRows).Length;
                // totalRows is a byte length rounded down to whole records: a 2,424-byte file
                // gives 2,400.
                var totalRows = totalLength - totalLength % RowSize;
                // The marker must cover a non-empty, record-aligned prefix no longer than the
                // file. A covered length of 30 fails the modulo test.
                if (totalRows == 0 || coveredLength <= 0 || coveredLength % RowSize != 0 || coveredLength > totalRows)
                {
                    return false;
                }

                // Records appended after the marker was written form the tail. For example, a file
                // grown from 2,400 to 2,448 bytes has a 48-byte tail of two records, and each must
                // exceed the marker's max id and the record before it.
                var tailLength = totalRows - coveredLength;
                if (tailLength > MaxTailCheckBytes)
                {
                    return false;
                }

                if (tailLength > 0)
                {
                    var tail = new byte[tailLength];
                    using (var handle = File.OpenHandle(_fileNameDbRows, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        int read = 0;
                        while (read < tail.Length)
                        {
                            // RandomAccess.Read may return fewer bytes than asked, so reading
                            // continues from offset coveredLength + read. A zero count means the
                            // file is shorter than expected, and the sorted path is refused.
                            var count = RandomAccess.Read(handle, tail.AsSpan(read), coveredLength + read);
                            if (count <= 0) return false;
                            read += count;
                        }
                    }
                    var tailView = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, long>(tail.AsSpan());
                    for (int i = 0; i + 2 < tailView.Length; i += 3)
                    {
                        if (tailView[i] <= previousId) return false;  // tailView: not monotonic => sort fails
                        previousId = tailView[i];
                    }
                }

                var stream = new FileStream(_fileNameDbRows, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                MemoryMappedFile map = null;
                try
                {
                    // leaveOpen is false, so the map owns the stream. The catch disposes the map
                    // when it exists, or the bare stream when it does not.
                    map = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
                    var view = map.CreateViewAccessor(0, totalRows, MemoryMappedFileAccess.Read);
                    _sortedMap = map;
                    _sortedView = view;
                }
                catch
                {
                    if (map != null)
                    {
                        map.Dispose();
                    }
                    else
                    {
                        stream.Dispose();
                    }
                    throw;
                }
                _sortedRows = totalRows / RowSize;
                // previousId is now the last tail id, or the marker's id when there is no tail, so
                // Count reflects the mapped rows.
                UpdateMaxId(previousId);
                _sortedValid = true;
                _lazy = true;

                return true;
            }
            catch (Exception e)
            {
                //There is still a fallback
                _localLogger?.Warn(_fileNameDbRows + ": sorted row index is not used: " + e.Message);
                ReleaseSorted();
                return false;
            }
        }

        // LazyMap, Binary search from a memory-mapped sorted row index
        private bool TryFindSorted(long id, out long start, out int size)
        {
            start = 0;
            size = 0;
            // The view is copied to a local. If ReleaseSorted disposes it during the search, the
            // resulting ObjectDisposedException ends the lookup as a miss.
            var view = _sortedView;
            if (!_lazy || view == null) return false;

            try
            {
                long lo = 0, hi = _sortedRows - 1;
                while (lo <= hi)
                {
                    // Standard binary search over records ordered by id. With 100 rows the first
                    // probe is record 49, at byte 1,176; start and size follow at offsets 8 and
                    // 16.
                    var mid = lo + ((hi - lo) >> 1);
                    var position = mid * RowSize;
                    var current = view.ReadInt64(position);
                    if (current == id)
                    {
                        start = view.ReadInt64(position + 8);
                        size = (int)view.ReadInt64(position + 16);
                        return true;
                    }

                    if (current < id)
                        lo = mid + 1;
                    else
                        hi = mid - 1;
                }
            }
            catch (ObjectDisposedException)
            {
                // exit when disposed
            }

            return false;
        }

        // LazyMap, If the map does not contain data, fall back to loading to dict
        private void EnsureFullLoad()
        {
            // An unlocked pre-check; _lazy is volatile and is tested again under the lock.
            if (!_lazy)
            {
                return;
            }

            lock (_sync)
            {
                if (!_lazy)
                {
                    return;
                }

                using (new TimingLog(_localLogger, "Load headers filebase4 incr (full)", 1000))
                {
                    // The full reload reads every record in the row file, including those appended
                    // after the marker, into a fresh store. The mapping is released only after
                    // that store is in place.
                    var rowInfos = LoadRowInfos(_fileNameDbRows, out var ascending);
                    _rowTermInfo = rowInfos;
                    _sortedValid = ascending && rowInfos.DuplicateIdCount == 0;
                }

                _lazy = false;
                ReleaseSorted();
            }
        }

        // LazyMap
        private void ReleaseSorted()
        {
            // _lazy is cleared before disposal, so new TryFindSorted calls stop using the view.
            _lazy = false;
            var view = _sortedView;
            var map = _sortedMap;
            _sortedView = null;
            _sortedMap = null;
            _sortedRows = 0;
            view?.Dispose();
            map?.Dispose();
        }

        // LazyMap Marker: 16 bytes: [0..8) - byte length covered by the ordered prefix, [8..16) - maximum id in the prefix
        private void WriteSortedMarker()
        {
            try
            {
                if (!File.Exists(_fileNameDbRows))
                {
                    return;
                }

                var totalLength = new FileInfo(_fileNameDbRows).Length;
                // The marker always covers the whole current file rounded down to records (2,424
                // bytes gives 2,400), together with the current _maxId.
                var coveredLength = totalLength - totalLength % RowSize;

                if (coveredLength <= 0)
                {
                    return;
                }

                var marker = new byte[16];
                BitConverter.TryWriteBytes(marker.AsSpan(0, 8), coveredLength);
                BitConverter.TryWriteBytes(marker.AsSpan(8, 8), Interlocked.Read(ref _maxId));
                File.WriteAllBytes(_fileNameSortedMarker, marker);
            }
            catch (Exception e)// The lack of a marker only degrades performance (falls back to a full header load)
            {
                _localLogger?.Warn(_fileNameSortedMarker + ": cannot write: " + e.Message);
            }
        }

        private void TryDeleteSortedMarker()
        {
            try
            {
                if (File.Exists(_fileNameSortedMarker))
                {
                    File.Delete(_fileNameSortedMarker);
                }
            }
            catch (Exception e)
            {
                _localLogger?.Warn(_fileNameSortedMarker + ": cannot delete: " + e.Message);
            }
        }

        private void MapSync(RowPositionStore rowTermInfo, byte[] rows)
        {
            // Rounds down to a multiple of 8 bytes, so 30 bytes become 24. The value returned by
            // AddRows is used to raise _maxId.
            var rowCount = rows.Length & ~7;  // aligned to whole Int64 values
            var view = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, long>(rows.AsSpan(0, rowCount));
            UpdateMaxId(rowTermInfo.AddRows(view, out _));
        }

        public static void ReadLinesSync(string fileName, Action<byte[]> func, ILocalLogger logger = null, int size = 3000)
        {
            // Hands the file's bytes to func in chunks through FileBaseHelper.ReadHeaderBytes,
            // with 500 as its last argument.
            FileBaseHelper.ReadHeaderBytes(fileName, func, logger, 500);
        }

        public List<FileRowInfo> Write(List<FileRow> values)
        {
            List<FileRowInfo> positionInfo;
            lock (_sync)
            {
                // An unordered batch is sorted by id before writing.
                if (!IsAscending(values))
                {
                    values = values.OrderBy(x => x.id).ToList();
                }

                // After sorting, only equal neighbouring ids can fail the ascending check.
                var hasDuplicate = !IsAscending(values);

                // duplicate => reindex on next Reindex
                if (values.Count > 0 && (hasDuplicate || ((_lazy || _rowTermInfo.Count > 0) && values[0].id <= Interlocked.Read(ref _maxId))))
                {
                    _needReindex = true;
                    _sortedValid = false;
                    TryDeleteSortedMarker(); // remove the marker to avoid marker mismatch if process crashes before Close.
                }

                // Positions go into the store only after the files are written and while the lock
                // is still held.
                positionInfo = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamDbRows, values);

                if (positionInfo.FastAny())
                {
                    // Positions go into the store only after the write, inside the lock.
                    FillTermInfo(positionInfo);
                }
            }

            return positionInfo;
        }

        //Index records should be added in ascending order, otherwise they are sorted
        private static bool IsAscending(List<FileRow> values)
        {
            // The check is strict, so equal neighbours fail. An empty or single-item list counts
            // as ascending.
            for (int i = 1; i < values.Count; i++)
            {
                if (values[i].id <= values[i - 1].id)
                {
                    return false;
                }
            }

            return true;
        }

        private FileStream FileStreamDb
        {
            get
            {
                if (_fileStreamDb == null)
                {
                    lock (_syncLoad)
                    {
                        // Double-checked lazy open in append mode. The share flags let readers and
                        // file deletion proceed while the stream is open. Setting the field to
                        // null elsewhere forces a reopen at the new end.
                        _fileStreamDb ??= new FileStream(_fileNameDb, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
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
                        _fileStreamDbRows ??= new FileStream(_fileNameDbRows, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                    }
                }
                return _fileStreamDbRows;
            }
        }
        public void Dispose()
        {
            // Unlike Close, this neither reindexes nor writes a marker.
            CloseStream();
            ReleaseSorted();
        }
        public IEnumerable<FileRowPositionInfo> Values  //will load all data to memory
        {
            get
            {
                // This is an iterator, so the full load runs on the first MoveNext, not when the
                // property is read. Ids come out ascending, from 0 to the store's Length minus
                // one, skipping gaps.
                EnsureFullLoad();  // LazyMap: we need a dict
                var rowTermInfo = _rowTermInfo;
                var end = rowTermInfo.Length;
                for (long i = 0; i < end; i++)
                {
                    var v = rowTermInfo.MapRowPosition(i);
                    if (v != null)
                        yield return v;
                }
            }
        }
        public void Close(bool immediately = false)
        {
            // Pass true to skip a pending reindex and close at once.
            if (!immediately)
            {
                if (_needReindex)
                {
                    Reindex();
                    _needReindex = false;
                }
            }

            lock (_sync)
            {
                _rowTermInfo = new RowPositionStore();
                CloseStream();
                // A marker written here lets the next open take the memory-mapped path. _wasLoad
                // stays true, so LoadHeaders returns at once after Close.
                if (_sortedValid)
                {
                    WriteSortedMarker(); // LazyMap
                }

                ReleaseSorted();
                _wasLoad = true;
                _state = FileDataBaseState.Empty;
                _size = 0;
            }
        }
        private void CloseStream()
        {
            // Clears the store and closes the read handle and both append streams. The streams are
            // set to null, so the next write reopens them.
            _rowTermInfo = new RowPositionStore();
            _readHandle?.Close();
            _fileStreamDb?.Close();
            _fileStreamDbRows?.Close();
            _fileStreamDb = null;
            _fileStreamDbRows = null;
        }
    }
}
