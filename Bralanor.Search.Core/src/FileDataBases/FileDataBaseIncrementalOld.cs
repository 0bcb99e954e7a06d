/*
 * Stores document rows in an append-only data file (.idb) and records each row's id, start and
 * size in a companion .brow file. It keeps an in-memory index from each id to its list of
 * start/size pairs. Writes go through FileBaseHelper under a write lock, and once the index is
 * current their positions are also added to it in parallel via SetValue, which grows the array
 * through Resize. On an existing database, lookups see an empty index until ReadHeaders rebuilds
 * it by parsing .brow triples in Map. Close, the Save methods and Drop discard the index and
 * streams, so a later ReadHeaders reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.FileDataBases;

internal sealed class FileDataBaseIncrementalOld : IFileDataBaseV2
{
    private readonly string _fileName;
    private readonly string _fileNameRowInfo;
    private readonly ILocalLogger _localLogger;

    private readonly object _sync = new();
    private readonly object _syncLoad = new();
    private readonly object _syncWrite = new();
    /// <summary>
    /// Set while Resize swaps arrays, so SetValue reads an existing slot under _sync instead of
    /// without a lock.
    /// </summary>
    private bool _startResize;
    private FileStream _fileStream;
    private FileStream _fileStreamInfo;
    /// <summary>
    /// Index by id. Each slot holds a flat list alternating start and size, so an id written twice
    /// holds four values, and null means no row for that id.
    /// </summary>
    private List<long>[] _rowInfos = new List<long>[0];
    /// <summary>
    /// True once the index matches the files: either ReadHeaders has run or the data file was
    /// missing at construction. Writes update the index only while this is set.
    /// </summary>
    private bool _wasLoad;
    /// <summary>
    /// Highest id seen. Count is this plus one, so an empty database still reports 1.
    /// </summary>
    internal long _maxId;

    public FileDataBaseIncrementalOld(string folderName, string name, ILocalLogger localLogger)
    {
        _localLogger = localLogger;
        _fileName = Path.Combine(folderName, name + ".idb");
        _fileNameRowInfo = Path.Combine(folderName, name + ".brow");

        // A missing data file means there is nothing to load, so the empty index already counts as
        // current.
        if (!File.Exists(_fileName))
            _wasLoad = true;
    }

    private FileStream FileStreamDb
    {
        get
        {
            // Double-checked under _syncLoad so concurrent writers open only one append stream.
            // The stream is reopened lazily after CloseStream sets it to null.
            if (_fileStream == null)
                lock (_syncLoad)
                {
                    if (_fileStream == null)
                        _fileStream = new FileStream(
                            _fileName,
                            FileMode.Append,
                            FileAccess.Write,
                            FileShare.Read | FileShare.Write | FileShare.Delete);
                }

            return _fileStream;
        }
    }

    private FileStream FileStreamInfo
    {
        get
        {
            if (_fileStreamInfo == null)
                lock (_syncLoad)
                {
                    if (_fileStreamInfo == null)
                        _fileStreamInfo = new FileStream(
                            _fileNameRowInfo,
                            FileMode.Append,
                            FileAccess.Write,
                            FileShare.Read | FileShare.Write | FileShare.Delete);
                }

            return _fileStreamInfo;
        }
    }

    public bool ContainsKey(long id)
    {
        // Ids beyond the array are reported as absent rather than throwing.
        if (id >= _rowInfos.Length)
            return false;
        return _rowInfos[id] != null;
    }

    public void Write(IList<IndexDocument> values)
    {
        if (values == null)
            return;

        lock (_syncWrite)
        {
            FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
        }

        // Before loading, only the files are written. The index picks these rows up when
        // ReadHeaders parses the .brow file.
        if (_wasLoad)
            FillTermInfo(values);
    }

    public void Write(IndexDocument[] values)
    {
        if (values == null)
            return;

        lock (_syncWrite)
        {
            FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
        }

        if (_wasLoad)
            FillTermInfo(values);
    }

    public void Close(bool immediately = false)
    {
        _rowInfos = new List<long>[0];
        _wasLoad = false;
        CloseStream();
    }

    public bool WasLoad()
    {
        return _wasLoad;
    }

    public FileRowPositionInfo this[long id]
    {
        get
        {
            if (id >= _rowInfos.Length)
                return null;
            var items = _rowInfos[id];
            if (items == null || items.Count == 0)
                return null;
            // The stored list holds only positions, so the id is stamped onto the mapped result
            // afterwards.
            var row = FileBaseHelper.Map(items, 0);
            row.id = id;
            return row;
        }
        set
        {
            // A null value is ignored. Otherwise each item becomes a start/size pair appended to
            // any pairs already stored for the id.
            if (value != null)
            {
                var items = new List<long>(value.items.Count);

                foreach (var fileRowInfo in value.items)
                {
                    items.Add(fileRowInfo.start);
                    items.Add(fileRowInfo.size);
                }

                SetValue(id, items);
            }
        }
    }

    private void SetValue(long id, List<long> items)
    {
        List<long> target;

        // Unlocked fast check. A missing slot is grown and then re-checked under _sync, because
        // another thread may have filled it meanwhile; in that case the new pairs are appended to
        // that thread's list instead.
        if (_rowInfos.Length <= id || _rowInfos[id] == null)
        {
            Resize(id);

            lock (_sync)
            {
                if (_rowInfos.Length <= id || _rowInfos[id] == null)
                {
                    _rowInfos[id] = items;
                    return;
                }

                target = _rowInfos[id];
            }
        }
        else
        {
            if (_startResize)
                lock (_sync)
                {
                    target = _rowInfos[id];
                }
            else
                target = _rowInfos[id];
        }

        // Locking the per-id list lets appends to different ids proceed without contending on
        // _sync.
        lock (target)
        {
            target.AddRange(items);
        }
    }

    private void Resize(long id)
    {
        long length = _rowInfos.Length;
        if (id >= length)
            lock (_sync)
            {
                length = _rowInfos.Length;
                if (id >= length)
                {
                    _startResize = true;

                    // Growth examples: from empty, id 5 gives 105 slots; with slots present, id
                    // 200 gives 400 and id 2,000,000 gives 2,400,000.
                    if (length == 0)
                        length = id + 100;
                    else if (id > 1000000)
                        length = (int)((id * 1.2f));
                    else
                        length = id * 2;

                    var rowInfos = new List<long>[length];

                    var len = _rowInfos.Length;

                    // Lists are copied by reference, so a thread already holding a slot's list
                    // keeps appending to the same object in the new array.
                    for (var index = 0; index < len; index++)
                        if (_rowInfos[index] != null)
                            rowInfos[index] = _rowInfos[index];

                    _rowInfos = rowInfos;

                    _startResize = false;
                }
            }
    }

    public IEnumerable<FileRowPositionInfo> Values
    {
        get
        {
            // Yields only ids with at least one pair, in ascending id order. The field is re-read
            // on each step, so a concurrent Resize switches enumeration to the new array.
            for (var i = 0; i < _rowInfos.Length; i++)
            {
                var items = _rowInfos[i];
                if (items != null && items.Count > 0)
                    yield return FileBaseHelper.MapRowPosition(items, i);
            }
        }
    }

    public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
    {
        return FileBaseHelper.ReadBytes(_fileName, rowInfos);
    }

    public void Read(List<FileRowPositionInfo> rowInfos, Action<List<FileRow>> map)
    {
        FileBaseHelper.ReadFileRows(_fileName, rowInfos, map);
    }

    public void ReadHeaders(int maxId)
    {
        // Double-checked under _syncLoad so only one thread parses the headers.
        if (_wasLoad)
            return;

        lock (_syncLoad)
        {
            if (_wasLoad)
                return;
            // Pre-sized so ids up to maxId + 99 load without Resize. Larger ids still grow the
            // array.
            _rowInfos = new List<long>[maxId + 100];
            // Map is the callback that receives each block of bytes read from the .brow file.
            FileBaseHelper.ReadHeaderBytes(_fileNameRowInfo, Map, null, 500);

            _wasLoad = true;
        }
    }

    public long MaxId => _maxId;

    public long Count => _maxId + 1;

    private void Map(byte[] rows)
    {
        // Each record is three longs: id, start and size.
        var longRows = UnsafeMappingHelper.MapLong(rows);

        var len = longRows.Length;

        for (var index = 0; index < len; index += 3)
            if (len > index + 2)
            {
                var id = longRows[index];
                SetValue(
                    id,
                    new List<long>(2)
                    {
                        longRows[index + 1],
                        longRows[index + 2]
                    });

                if (id > _maxId)
                    _maxId = id;
            }
            else
            {
                _localLogger?.Error($"{_fileNameRowInfo};{len}>{index + 2}");
                throw new InvalidDataException("Bad file:" + _fileNameRowInfo);
            }
    }

    public void Write(IList<FileRow> values)
    {
        List<FileRowInfo> rows = null;
        lock (_syncWrite)
        {
            rows = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
        }

        // An empty result leaves the index untouched.
        if (_wasLoad && rows.FastAny())
            FillTermInfo(rows);
    }

    private void FillTermInfo(IEnumerable<IndexDocument> documents)
    {
        // Each document's position is indexed in parallel. SetValue and UpdateMaxId handle the
        // shared state.
        Parallel.ForEach(
            documents,
            doc =>
            {
                var rowInfo = doc.FileRowInfo;
                try
                {
                    var id = rowInfo.id;

                    UpdateMaxId(id);

                    var items = new List<long>(2);
                    items.Add(rowInfo.start);
                    items.Add(rowInfo.size);

                    SetValue(id, items);
                    // Clears the document's position once it is indexed.
                    doc.FileRowInfo = null;
                }
                catch (Exception e)
                {
                    _localLogger?.Error(e.Message, e);
                    // Logged per item and rethrown. Parallel.ForEach surfaces it to the caller
                    // inside an AggregateException.
                    throw;
                }
            });
    }

    private void FillTermInfo(List<FileRowInfo> rowInfo)
    {
        Parallel.ForEach(
            rowInfo.OrderByDescending(s => s.id).GroupBy(x => x.id).ToList(),
            row =>
            {
                try
                {
                    var items = new List<long>(row.Count());
                    foreach (var r in row)
                    {
                        items.Add(r.start);
                        items.Add(r.size);
                    }

                    SetValue(row.Key, items);
                    UpdateMaxId(row.Key);
                }
                catch (Exception e)
                {
                    _localLogger?.Error(e.Message, e);
                    throw;
                }
            });
    }

    private void UpdateMaxId(long id)
    {
        long current;
        // Lock-free maximum that retries while the stored value is lower, so this loop only ever
        // raises _maxId.
        while ((current = Interlocked.Read(ref _maxId)) < id)
            if (Interlocked.CompareExchange(ref _maxId, id, current) == current)
                return;
    }

    public void Dispose()
    {
        CloseStream();
    }


    private void CloseStream()
    {
        // Resets the index and max id along with the streams. The files on disk are kept.
        _maxId = 0;
        _rowInfos = new List<long>[0];
        _fileStream?.Close();
        _fileStream = null;
        _fileStreamInfo?.Close();
        _fileStreamInfo = null;
    }

    public IEnumerator<FileRowPositionInfo> GetEnumerator()
    {
        return Values.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public Stream GetRowsStream()
    {
        // Each call opens a separate append-only stream on the .idb data file, which the caller
        // must dispose.
        return new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    public Stream GetDataStream()
    {
        // Each call opens a separate append-only stream on the .brow row-info file, which the
        // caller must dispose.
        return new FileStream(_fileNameRowInfo, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    public void SaveRowsStream(Stream stream)
    {
        // Close drops the index and clears _wasLoad, so later writes are not indexed until
        // ReadHeaders reloads. The .brow file is then replaced by the stream's contents through a
        // freshly opened append stream. FileStreamInfo re-enters _syncLoad, which C# monitors
        // allow.
        lock (_syncLoad)
        {
            Close();
            if (File.Exists(_fileNameRowInfo))
                File.Delete(_fileNameRowInfo);
            stream.CopyTo(FileStreamInfo);
        }
    }

    public void SaveDataStream(Stream stream)
    {
        lock (_syncLoad)
        {
            // Same sequence as SaveRowsStream, but it replaces the .idb data file.
            Close();

            if (File.Exists(_fileName))
                File.Delete(_fileName);

            stream.CopyTo(FileStreamDb);
        }
    }

    public void Drop()
    {
        lock (_syncLoad)
        {
            // The files are deleted while the streams may still be open; those streams were opened
            // with FileShare.Delete, and CloseStream runs afterwards.
            if (File.Exists(_fileName))
                File.Delete(_fileName);

            if (File.Exists(_fileNameRowInfo))
                File.Delete(_fileNameRowInfo);
        }

        CloseStream();
    }

    public void Export(Action<List<FileRow>> map)
    {
        // ReadHeaders(0) starts with 100 slots and grows through Resize as ids are parsed.
        if (!WasLoad())
            ReadHeaders(0);

        var skip = 0;
        var count = 2000;

        // The index is snapshotted once, then sent to map in pages of 2000 positions. For example,
        // 4500 rows give pages of 2000, 2000 and 500, and the loop ends on the empty fourth page.
        var hh = Values.ToList();
        var rows = hh
            .Skip(skip)
            .Take(count)
            .ToList();

        while (rows.FastAny())
        {
            var items = Read(rows);
            map.Invoke(items);
            skip += count;

            rows = hh
                .Skip(skip)
                .Take(count)
                .ToList();
        }
    }
}
