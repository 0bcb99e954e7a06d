/*
 * Stores index document rows in an append-only data file (.idb) and a companion row-info file
 * (.brow) whose records are three longs, and keeps an in-memory map from row id to position info.
 * Writes go through lazily opened append streams under _syncWrite, and they update the in-memory
 * map only once it counts as loaded. ReadHeaders builds a fresh map from the row-info file and
 * swaps it in, while Close, Dispose and Drop discard the map and the max id. Reads and exports
 * open the data file by name and never touch the append streams. _maxId tracks the highest id
 * seen, so Count is MaxId + 1.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Bralanor.Search.Core.FileDataBases.V3;

internal sealed class FileDataBaseIncrementalV3 : IFileDataBaseV2, IEnumerable<FileRowPositionInfo>
{
    private readonly ILocalLogger _localLogger;

    #region FileStream

    /// <summary>
    /// Opened on first use by the properties below, and closed and set to null by CloseStream under
    /// _syncLoad.
    /// </summary>
    private FileStream _fileStream;
    private FileStream _fileStreamInfo;

    /// <summary>
    /// The first null check runs without the lock, and the ??= inside the lock makes sure two
    /// racing threads cannot open two handles. Append mode puts every write at the end of the file,
    /// and the share flags let readers open or delete the file while this handle is open.
    /// </summary>
    private FileStream FileStreamDb
    {
        get
        {
            if (_fileStream == null)
            {
                lock (_syncLoad)
                {
                    _fileStream ??= new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                }
            }
    
            return _fileStream;
        }
    }
    private FileStream FileStreamInfo
    {
        get
        {
            if (_fileStreamInfo == null)
            {
                lock (_syncLoad)
                {
                    _fileStreamInfo ??= new FileStream(_fileNameRowInfo, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                }
            }
    
            return _fileStreamInfo;
        }
    }

    #endregion

    private readonly string _fileName;
    private readonly string _fileNameRowInfo;

    /// <summary>
    /// Replaced as a whole by ReadHeaders and CloseStream; callers copy it into a local first so
    /// one loop works on one instance even if a swap happens meanwhile.
    /// </summary>
    private volatile RowPositionStore _rowInfos = new();

    private readonly object _syncLoad = new();
    private readonly object _syncWrite = new();
    private volatile bool _wasLoad;
    /// <summary>
    /// -1 means no ids yet, which makes Count 0.
    /// </summary>
    internal long _maxId = -1;

    public FileDataBaseIncrementalV3(string folderName, string name, ILocalLogger localLogger)
    {
        _localLogger = localLogger;
        _fileName = Path.Combine(folderName, name + ".idb");
        _fileNameRowInfo = Path.Combine(folderName, name + ".brow");


        // With no data file there is nothing to read, so the map counts as loaded and writes fill
        // it directly.
        if (!File.Exists(_fileName))
        {
            _wasLoad = true; // нечего загружать
        }
    }
    
    public bool ContainsKey(long id)
    {
        return _rowInfos.Contains(id);
    }

    public void Write(IList<IndexDocument> values)
    {
        if (values == null) return;

        lock (_syncWrite)
        {
            FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
            // Until headers are loaded the map is left alone, and ReadHeaders builds it later from
            // the row-info file.
            if (_wasLoad)
            {
                FillTermInfo(values);
            }
        }
    }

    public void Write(IndexDocument[] values)
    {
        if (values == null) return;

        lock (_syncWrite)
        {
            FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
            if (_wasLoad)
            {
                FillTermInfo(values);
            }
        }
    }

    public void Close(bool immediately = false)
    {
        lock (_syncWrite)
        {
            // Clearing the flag makes the next ReadHeaders reload from disk.
            _wasLoad = false;
            CloseStream();
        }
    }

    public bool WasLoad()
    {
        return _wasLoad;
    }

    public FileRowPositionInfo this[long id]
    {
        get
        {
            // Negative ids return null without querying the store.
            if (id < 0) return null;
            return _rowInfos.MapRowPosition(id);
        }
        set
        {
            // Each non-null item is added under the same id, so one id can carry several
            // positions.
            if (value?.items == null) return;
            var infos = _rowInfos;
            foreach (var item in value.items)
            {
                if (item == null) continue;
                SetValue(infos, id, item.start, item.size);
            }
        }
    }

    private void SetValue(RowPositionStore rowInfos, long id, long start, int size)
    {
        UpdateMaxId(id);
        rowInfos.Add(id, start, size);
    }

    /// <summary>
    /// Lock-free maximum: if _maxId is 5 and threads bring 7 and 9, a 7 arriving after 9 rereads 9
    /// and stops, while a 9 whose CAS loses to 7 rereads 7 and retries.
    /// </summary>
    private void UpdateMaxId(long id)
    {
        long current;
        while ((current = Interlocked.Read(ref _maxId)) < id)
        {
            if (Interlocked.CompareExchange(ref _maxId, id, current) == current)
                break;
        }
    }

    public IEnumerable<FileRowPositionInfo> Values
    {
        get
        {
            // Lazy iterator that yields positions in id order from 0 to Length-1 and skips ids
            // with no entry; the store is captured when enumeration starts.
            var infos = _rowInfos;
            long length = infos.Length;
            for (long i = 0; i < length; i++)
            {
                var info = infos.MapRowPosition(i);
                if (info != null) yield return info;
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
        // Fast exit without locks, then a recheck under both locks, taken in the same _syncWrite
        // then _syncLoad order that the other methods use.
        if (_wasLoad) return;

        lock (_syncWrite)
        {
            lock (_syncLoad)
            {
                if (_wasLoad) return;

                // Built off to the side and published only after all rows are mapped, so readers
                // never see a half-filled map.
                var rowInfos = new RowPositionStore();

                Interlocked.Exchange(ref _maxId, -1);

                if (File.Exists(_fileNameRowInfo))
                {
                    FileBaseHelper.ReadHeaderBytes(_fileNameRowInfo, rows => Map(rowInfos, rows), null, taskLimit: 500);
                }

                _rowInfos = rowInfos;
                
                _wasLoad = true;
            }
        }
    }

    public long MaxId => Interlocked.Read(ref _maxId);

    /// <summary>
    /// Scans only the last `rows` records and reads the first long of each as its id. For a
    /// 100-byte file, aligned is 96 and takeRecs is 96, so it seeks to 0 and checks longs 0, 3, 6
    /// and 9. The trailing partial record is ignored.
    /// </summary>
    public long ReadTailMaxId(int rows = 8192)
    {
        if (!File.Exists(_fileNameRowInfo)) return -1;
        using var fs = new FileStream(_fileNameRowInfo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long recLen = 24; // 3 longs × 8 байт
        long aligned = fs.Length - (fs.Length % recLen);
        // A missing file or one shorter than a whole record gives -1.
        if (aligned <= 0) return -1;

        int takeRecs = (int)Math.Min(aligned, rows * recLen);
        fs.Seek(aligned - takeRecs, SeekOrigin.Begin);
        byte[] buf = new byte[takeRecs];
        FileBaseHelper.ReadExactly(fs, buf, takeRecs);

        // Reinterprets the bytes as longs in platform byte order.
        var longs = MemoryMarshal.Cast<byte, long>(buf.AsSpan());
        long max = -1;
        for (int i = 0; i + 2 < longs.Length; i += 3)
            if (longs[i] > max) max = longs[i];

        return max;
    }

    public long Count => MaxId + 1;
    
    private void Map(RowPositionStore rowInfos, byte[] rows)
    {
        // `& ~7` drops the trailing bytes that do not form a whole long, so 50 bytes become 6
        // longs, which is 2 records; a count not divisible by 3 means a broken record and throws.
        var infos = MemoryMarshal.Cast<byte, long>(rows.AsSpan(0, rows.Length & ~7));
        int len = infos.Length;

        if (len % 3 != 0)
        {
            _localLogger?.Error($"{_fileNameRowInfo};{len}%3!=0");
            throw new InvalidDataException("Bad file:" + _fileNameRowInfo);
        }

        // The value AddRows returns is offered to UpdateMaxId as a candidate maximum.
        UpdateMaxId(rowInfos.AddRows(infos, out bool _));
    }

    public void Write(IList<FileRow> values)
    {
        lock (_syncWrite)
        {
            var rowInfos = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
            if (_wasLoad && rowInfos.FastAny())
            {
                FillTermInfo(rowInfos);
            }
        }
    }

    /// <summary>
    /// SetValue runs concurrently here, and UpdateMaxId stays correct through its CAS loop.
    /// Failures are logged and rethrown, and Parallel.ForEach wraps them in an AggregateException.
    /// FileRowInfo is cleared only after a successful add.
    /// </summary>
    private void FillTermInfo(IEnumerable<IndexDocument> documents)
    {
        var rowInfos = _rowInfos;
        Parallel.ForEach(documents, doc =>
        {
            if (doc?.FileRowInfo == null) return;
            var info = doc.FileRowInfo;
                try
                {
                    SetValue(rowInfos, info.id, info.start, info.size);
                    doc.FileRowInfo = null; // освобождаем память, потому что будет использоватья только в двух случаях: Сохранение документа. И поиск аналогичных, которые еще не сохранили
                }
                catch (Exception ex)
                {
                    _localLogger?.Error(ex.Message, ex);
                    throw;
                }
        });
    }

    private void FillTermInfo(List<FileRowInfo> rowInfo)
    {
        var rowInfos = _rowInfos;
        foreach (var info in rowInfo)
        {
            if (info == null) continue;
            SetValue(rowInfos, info.id, info.start, info.size);
        }
    }

    public void Dispose()
    {
        lock (_syncWrite)
        {
            CloseStream();
        }
    }


    /// <summary>
    /// The map and max id are reset first, and the streams are closed and nulled under _syncLoad so
    /// the lazy getters cannot hand out a closed stream.
    /// </summary>
    private void CloseStream()
    {
        Interlocked.Exchange(ref _maxId, -1);
        _rowInfos = new RowPositionStore();
        lock (_syncLoad)
        {
            _fileStream?.Close();
            _fileStream = null;

            _fileStreamInfo?.Close();
            _fileStreamInfo = null;
        }
    }

    #region IEnumerable
    public IEnumerator<FileRowPositionInfo> GetEnumerator()
    {
        return Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    #region IFileDataBaseV2

    /// <summary>
    /// Each call opens a new read-only stream that the caller must dispose.
    /// </summary>
    public Stream GetRowsStream()
    {
        return new FileStream(_fileNameRowInfo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public Stream GetDataStream()
    {
        return new FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Close discards the map and the loaded flag, the old file is deleted, and the FileStreamInfo
    /// getter then reopens a fresh empty file so the copy replaces its whole content.
    /// </summary>
    public void SaveRowsStream(Stream stream)
    {
        lock (_syncWrite)
        {
            lock (_syncLoad)
            {
                Close();
                // передаем без мапинга, потому как ид файлов не будет использоваться для индесации слов. в методе записи используются id файлов, и не должно быть пересечений
                if (File.Exists(_fileNameRowInfo)) File.Delete(_fileNameRowInfo);
                stream.CopyTo(FileStreamInfo);
                FileStreamInfo.Flush();
            }
        }
    }

    /// <summary>
    /// Same replacement sequence as SaveRowsStream, applied to the data file.
    /// </summary>
    public void SaveDataStream(Stream stream)
    {
        lock (_syncWrite)
        {
            lock (_syncLoad)
            {
                Close();
                if (File.Exists(_fileName)) File.Delete(_fileName);
                stream.CopyTo(FileStreamDb);
                FileStreamDb.Flush();
            }
        }
    }

    public void Drop()
    {
        lock (_syncWrite)
        {
            lock (_syncLoad)
            {
                CloseStream();
                if (File.Exists(_fileName)) File.Delete(_fileName);
                if (File.Exists(_fileNameRowInfo)) File.Delete(_fileNameRowInfo);
            }

            // With both files gone, later writes fill the map directly instead of waiting for a
            // load.
            _wasLoad = true; // типа прочитали. Делать нечего. файла уже нет !
        }
    }

    /// <summary>
    /// Loads headers if needed, snapshots the positions, and maps them in batches of 2000, so 4500
    /// rows give batches of 2000, 2000 and 500 in id order.
    /// </summary>
    public void Export(Action<List<FileRow>> map)
    {
        if (WasLoad() == false) ReadHeaders(0);
        var infos = Values.ToList();
        for (var i = 0; i < infos.Count; i += 2000)
        {
            var positionInfos = infos.GetRange(i, Math.Min(2000, infos.Count - i));
            var rows = Read(positionInfos);
            map(rows);
        }
    }
    #endregion
}
