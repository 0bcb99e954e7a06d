/*
 * Keeps an in-memory array, indexed by document id, of where each document's bytes sit in an
 * append-only data file, alongside a rows file of (id, start, size) entries. Write appends through
 * FileBaseHelper to both lazily opened append streams, then records the returned positions through
 * FillTermInfo and SetValue, which grows the array with Resize. When a rows file exists,
 * LoadHeaders must run before any read; it rebuilds the array from that file and flags a reindex
 * when many ids hold several entries. Reindex combines rows sharing an id, writes temp files,
 * swaps them in behind backups and reloads the headers; Close runs it unless told to close
 * immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.FileDataBases
{
  /// <summary>
  /// InMemory file db
  /// Inmemory dictionary with values fileDb4Increment
  /// try keep in memory describe data for concrete docs
  /// </summary>
  internal sealed class FileDb4IncrementalBytes : IFileDataBaseV4, IDisposable
  {
    /// <summary>
    /// _syncLoad guards lazy stream creation, _sync guards the position array and reads against it,
    /// and _syncWrite keeps Write and Reindex from overlapping.
    /// </summary>
    private readonly ILocalLogger _localLogger;
    private readonly string _fileNameDb;
    private readonly string _fileNameDbRows;
    private readonly object _syncLoad = new object();
    private readonly object _sync = new object();
    private readonly object _syncWrite = new object();
    private FileStream _fileStreamDb;

    /// <summary>
    /// Double-checked locking makes concurrent first writers open the file only once; sharing read,
    /// write and delete lets FileBaseHelper reads and the reindex copy open the same file while
    /// this stream is held.
    /// </summary>
    private FileStream FileStreamDb
    {
      get
      {
        if (_fileStreamDb == null)
        {
          lock (_syncLoad)
          {
            if (_fileStreamDb == null)
            {
              _fileStreamDb = new FileStream(_fileNameDb, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
          }
        }

        return _fileStreamDb;
      }
    }

    private FileStream _fileStreamDbRows;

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
              _fileStreamDbRows = new FileStream(_fileNameDbRows, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
          }
        }

        return _fileStreamDbRows;
      }
    }

    /// <summary>
    /// Read methods throw while this is false; it becomes true at the end of LoadHeaders, or in the
    /// constructor when there is no rows file to load.
    /// </summary>
    private bool _wasLoad;

    /// <summary>
    /// Highest id passed to SetValue; LoadHeaders scans only ids below it for duplicates.
    /// </summary>
    private long _maxId;

    /// <summary>
    /// Slot index is the document id and null means no entry; Resize, ReindexLocal and Close each
    /// replace the whole array rather than clearing it.
    /// </summary>
    private RowInfoData[] _rowTermInfo = new RowInfoData[0];
    private FileDataBaseState _state;
    /// <summary>
    /// Estimated entry count taken from the rows file length; Count reports it, and LoadHeaders
    /// uses it to size the array.
    /// </summary>
    private int _size;
    /// <summary>
    /// True while Resize copies into a new array, which makes SetValue read an existing slot under
    /// _sync.
    /// </summary>
    private bool _startResize;
    /// <summary>
    /// Set by every Write and by LoadHeaders when duplicates pile up; cleared after a successful
    /// Reindex or by Close.
    /// </summary>
    private bool _needReindex;

    public FileDb4IncrementalBytes(string directory, string name, ILocalLogger localLogger)
    {
      _localLogger = localLogger;
      if (!Directory.Exists(directory))
      {
        Directory.CreateDirectory(directory);
      }

      _fileNameDb = GetFileNameDbNew(directory, name);
      _fileNameDbRows = Path.Combine(directory, name + ".brow");

      if (File.Exists(_fileNameDbRows))
      {
        var info = new FileInfo(_fileNameDbRows);
        // Map decodes each rows-file entry as three 8-byte longs, so 24 bytes make one entry; a
        // 2,400-byte file gives _size 100.
        _size = (int)(info.Length / 24);
        if (_size > 2500000)
          _size = 2500000; //for big files
      }
      else
      {
        // With no rows file there is nothing to load, so LoadHeaders will return at once and reads
        // are allowed on the empty store.
        _state = FileDataBaseState.Ready;
        _wasLoad = true;
      }
    }

    private static string GetFileNameDb(string directory, string name)
    {
      return Path.Combine(directory, name + ".bidb");
    }

    private static string GetFileNameDbNew(string directory, string name)
    {
      return Path.Combine(directory, name + ".nbidb");
    }

    public static bool IsExists(string directory, string name)
    {
      return File.Exists(GetFileNameDb(directory, name));
    }

    public FileDataBaseState State
    {
      get { return _state; }
    }

    public bool ContainsKey(long id)
    {
      if (id >= _rowTermInfo.Length)
        return false;
      return _rowTermInfo[id] != null;
    }

    public FileRowPositionInfo this[long id]
    {
      get
      {
        if (id >= _rowTermInfo.Length)
          return null;
        var data = _rowTermInfo[id];
        if (data == null) return null;
        // Mapping is done with id 0 and the real id is set afterwards.
        var result = FileBaseHelper.MapRowPosition(data, 0);
        result.id = id;
        return result;
      }
      // Null values and items that GetRowInfoData turns into null are ignored; anything else goes
      // through SetValue, so assigning to an existing id adds to its entry instead of replacing
      // it.
      set
      {
        if (value == null)
          return;
        var data = FileBaseHelper.GetRowInfoData(value.items);
        if (data != null)
        {
          SetValue(id, data);
        }
      }
    }

    /// <summary>
    /// The first entry for an id is stored as given; later ones are merged into it with
    /// RowInfoData.Add. The slot test is repeated under _sync after Resize because another thread
    /// may have filled it meanwhile, in which case the code falls through to Add.
    /// </summary>
    private void SetValue(long id, RowInfoData items)
    {
      if (id > _maxId)
      {
        _maxId = id;
      }
      RowInfoData rowInfoData;
      if (_rowTermInfo.Length <= id || _rowTermInfo[id] == null)
      {
        Resize(id);
        lock (_sync)
        {
          if (_rowTermInfo.Length <= id || _rowTermInfo[id] == null)
          {
            _rowTermInfo[id] = items;
            return;
          }

          rowInfoData = _rowTermInfo[id];
        }
      }
      else if (_startResize)
      {
        lock (_sync)
        {
          rowInfoData = _rowTermInfo[id];
        }
      }
      else
      {
        rowInfoData = _rowTermInfo[id];
      }

      // Locking the entry itself lets adds to different ids run in parallel while adds to the same
      // id are serialized.
      lock (rowInfoData)
      {
        rowInfoData.Add(items);
      }
    }

    /// <summary>
    /// Growth rule: an empty array gets id+100 slots, ids above 1,000,000 get id*1.2, others id*2;
    /// e.g. id 600 gives 1,200 slots and id 2,000,000 gives 2,400,000. Lengths at or above
    /// 134217727 are logged as an error and clamped to it.
    /// </summary>
    private void Resize(long id)
    {
      if (id < _rowTermInfo.Length)
      {
        return;
      }

      lock (_sync)
      {
        if (id < _rowTermInfo.Length)
        {
          return;
        }

        _startResize = true;
        long length = _rowTermInfo.Length;
        if (length == 0)
          length = id + 100;
        else if (id > 1000000)
          length = (int)(id * 1.2f);
        else
        {
          length = id * 2;
        }

        var maxAllowableSize = 134217727;
        if (length >= maxAllowableSize)
        {
          var size = $"{_fileNameDb};length:{length};Id:{id}";
          _localLogger?.Error(size);
          length = maxAllowableSize;
        }
        var s2 = $"Resized:{_fileNameDb};length:{length};Id:{id}";
        _localLogger?.Info(s2);

        var tempTermInfo = new RowInfoData[length];
        for (var i = 0; i < _rowTermInfo.Length; i++)
        {
          if (_rowTermInfo[i] != null)
            tempTermInfo[i] = _rowTermInfo[i];
        }

        _rowTermInfo = tempTermInfo;
        _startResize = false;
      }
    }

    /// <summary>
    /// Count of docs
    /// </summary>
    public long Count
    {
      // Returns the _size estimate, not a count of filled slots.
      get { return _size; }
    }

    /// <summary>
    /// for big file
    /// </summary>
    public void Reindex()
    {
      // Unlocked early exit, then a recheck under both locks taken in the same order as Write; the
      // state is reset to Ready even when ReindexLocal throws, but _needReindex stays set so a
      // later call retries.
      if (!_needReindex)
        return;

      lock (_syncWrite)
      lock (_sync)
      {
        if (!_needReindex || _state == FileDataBaseState.Reindex)
          return;
        _state = FileDataBaseState.Reindex;
        try
        {
          ReindexLocal();
          _needReindex = false;
        }
        finally
        {
          _state = FileDataBaseState.Ready;
        }
      }
    }

    private void ReindexLocal()
    {
      int size;
      // size keeps the old array length so the array rebuilt afterwards is at least as large.
      if (_rowTermInfo.FastAny())
      {
        size = _rowTermInfo.Length;
        var fileName = _fileNameDb;
        _localLogger?.Info("Reindex Start:" + fileName);
        var tempFile = fileName + ".tmp";
        var tempRowsFile = _fileNameDbRows + ".tmp";
        if (!File.Exists(fileName))
          return;

        // The temp streams use FileMode.CreateNew, which fails on an existing file, so leftovers
        // are deleted first.
        if (File.Exists(tempFile))
          File.Delete(tempFile);
        if (File.Exists(tempRowsFile))
          File.Delete(tempRowsFile);

        using (var tempFileDb = new FileStream(tempFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
          using (var tempRows = new FileStream(tempRowsFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
          {
            using (var sourceFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
              ReindexProcess(sourceFile, tempFileDb, tempRows);
            }
          }
        }

        var backFileRows = _fileNameDbRows + ".back";
        var backFileDb = fileName + ".back";
        var restore = false;
        try
        {
          var infoSource = new FileInfo(fileName);
          var infoReindexed = new FileInfo(tempFile);
          var sizeSource = infoSource.Length;
          var sizeReindexed = infoReindexed.Length;
          // Files are swapped only when the reindexed data file is not larger than the source;
          // otherwise an error is logged and the originals stay. Both backups are made before
          // restore is set and before anything is overwritten.
          if (sizeSource >= sizeReindexed)
          {
            _localLogger?.Info("Start copy " + _fileNameDbRows + " to " + backFileRows);
            File.Copy(_fileNameDbRows, backFileRows, true);
            _localLogger?.Info("Start copy " + fileName + " to " + backFileDb);
            File.Copy(fileName, backFileDb, true);
            restore = true;

            _localLogger?.Info("Start copy " + tempRowsFile + " to " + _fileNameDbRows);
            File.Copy(tempRowsFile, _fileNameDbRows, true);
            _localLogger?.Info("Start copy " + tempFile + " to " + fileName);
            File.Copy(tempFile, fileName, true);
          }
          else
          {
            var m = $"{fileName},reindexed file more than prev {sizeSource}>{sizeReindexed}";
            _localLogger?.Error(m);
          }
        }
        catch (Exception)
        {
          // This restores both files from their backups only when both backups were completed
          // before the failure.
          if (restore)
          {
            File.Copy(backFileRows, _fileNameDbRows, true);
            if (File.Exists(backFileDb))
              File.Copy(backFileDb, fileName, true);
          }
        }
        finally
        {
          // Temp files are removed whether the swap succeeded, was skipped or failed.
          if (File.Exists(tempRowsFile))
            File.Delete(tempRowsFile);
          if (File.Exists(tempFile))
            File.Delete(tempFile);
        }

        _localLogger?.Info("Reindex end " + fileName);
        // The array is rebuilt from whichever rows file now stands; LoadHeaders(string) closes the
        // append streams first so the next Write reopens them on the replaced files.
        _rowTermInfo = new RowInfoData[size + 100];
        LoadHeaders(_fileNameDbRows);
      }
    }

    /// <summary>
    /// Walks the array in id order, skipping empty slots and entries of Size 0, and flushes a batch
    /// to the temp files once the list exceeds limit, 600*2-100 = 1,100, that is every 1,101
    /// entries. A source file smaller than 536870912 bytes is read into memory once; a larger one
    /// is read from the stream for each batch.
    /// </summary>
    private void ReindexProcess(FileStream sourceFile, FileStream tempFileDb, FileStream tempRows)
    {
      const int take = 600;

      var fileRowPositionInfos = new List<FileRowPositionInfo>(take * 2);

      var limit = take * 2 - 100;

      var processed = 0;
      byte[] fileSourceMemory = null;
      var sourceFileLength = sourceFile.Length;
      if (sourceFileLength < 536870912)
      {
        fileSourceMemory = new byte[sourceFileLength];
        sourceFile.Read(fileSourceMemory, 0, (int)sourceFileLength);
      }
      var rowsCount = _rowTermInfo.Length;
      for (var i = 0; i < _rowTermInfo.Length; i++)
      {
        var row = _rowTermInfo[i];
        if (row == null)
          continue;
        if (row.Size == 0)
          continue;
        var info = FileBaseHelper.MapRowPosition(row, i);
        info.id = i;
        fileRowPositionInfos.Add(info);
        processed++;

        if (processed % 20000 == 0)
        {
          var processedTxt = $"Reindex :{_fileNameDb}: from:{processed} to:{rowsCount}";
          _localLogger?.Info(processedTxt);
        }
        if (fileRowPositionInfos.Count <= limit)
          continue;

        if (fileSourceMemory != null)
          SaveReindex(fileSourceMemory, fileRowPositionInfos, tempFileDb, tempRows);
        else
          SaveReindex(sourceFile, fileRowPositionInfos, tempFileDb, tempRows);
        fileRowPositionInfos.Clear();
        GC.Collect(2, GCCollectionMode.Optimized);
      }
      if (fileRowPositionInfos.FastAny())
      {
        if (fileSourceMemory!=null)
        {
          GC.Collect(2, GCCollectionMode.Forced);

          SaveReindex(fileSourceMemory, fileRowPositionInfos, tempFileDb, tempRows);
        }
        else
          SaveReindex(sourceFile, fileRowPositionInfos, tempFileDb, tempRows);
      }

      if (fileSourceMemory != null)
      {
        fileSourceMemory = null;
        GC.Collect(2, GCCollectionMode.Forced);
      }
    }

    private void SaveReindex(byte[] bytes, List<FileRowPositionInfo> values, FileStream tempFileDb, FileStream tempRows)
    {
      var rows = FileBaseHelper.ReadBytesFromStream(bytes, values);
      SaveReindex(tempFileDb, tempRows, rows);
    }

    private void SaveReindex(Stream stream, List<FileRowPositionInfo> values, FileStream tempFileDb, FileStream tempRows)
    {
      var rows = FileBaseHelper.ReadBytesFromStream(stream, values);
      SaveReindex(tempFileDb, tempRows, rows);
    }

    /// <summary>
    /// Groups rows by id; a single row is kept as it is. Several rows become one: the id's 8 bytes
    /// from BitConverter, then each row's bytes minus its first 8, skipping null or empty rows;
    /// e.g. rows of 20 and 16 bytes for one id give 8+12+8 = 28 bytes.
    /// </summary>
    private static void SaveReindex(FileStream tempFileDb, FileStream tempRows, List<FileRow> rows)
    {
      var groupBy = rows.GroupBy(x => x.id).ToList();
      var count = groupBy.Count;
      var reindexRows = new List<FileRow>(count);
      for (var i = 0; i < count; i++)
      {
        var source = groupBy[i];
        if (source.Count() > 1)
        {
          var bytes1 = new List<byte>(source.Sum(x => x.bytes?.Length ?? 0) + 1);
          bytes1.AddRange(BitConverter.GetBytes(source.Key));
          foreach (var row in source)
          {
            var bytes = row?.bytes;
            if (bytes == null || bytes.Length == 0)
              continue;
            var bytes2 = new byte[bytes.Length - 8];
            Array.Copy(bytes, 8, bytes2, 0, bytes.Length - 8);
            bytes1.AddRange(bytes2);
          }

          reindexRows.Add(new FileRow() { id = source.Key, bytes = bytes1.ToArray() });
        }
        else
        {
          reindexRows.Add(source.FirstOrDefault());
        }
      }

      FileBaseHelper.WriteBytes(tempFileDb, tempRows, reindexRows, true);
    }

    /// <summary>
    /// Fill file db 4 incremental
    /// </summary>
    /// <param name="rowInfo"></param>
    private void FillTermInfo(List<FileRowInfo> rowInfo)
    {
      // Positions are grouped by id and each group is merged with SetValue in parallel; an
      // exception is logged and rethrown, so Parallel.ForEach surfaces it as an
      // AggregateException.
      Parallel.ForEach(rowInfo.Where(f => f != null).OrderByDescending(s => s.id).GroupBy(x => x.id).ToList(), row =>
      {
        try
        {
          var termInfoData = FileBaseHelper.GetRowInfoData(row);
          if (termInfoData != null)
          {
            SetValue(row.Key, termInfoData);
          }
        }
        catch (Exception ex)
        {
          _localLogger?.Error(ex.Message, ex);
          throw;
        }
      });
    }

    public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
    {
      if (!_wasLoad)
        throw new InvalidOperationException("Data is not ready " + _fileNameDb);
      // Reads at the given positions without taking _sync, so it does not wait for Write or
      // Reindex.
      return FileBaseHelper.ReadBytes(_fileNameDb, rowInfos);
    }

    public void Read(List<long> ids, Action<List<FileRow>> map)
    {
      CheckIsReady();

      // Holding _sync keeps the array from being swapped by Resize or Reindex while ids are
      // resolved against it.
      lock (_sync)
      {
        map(FileBaseHelper.Read(_fileNameDb, _rowTermInfo, ids));
      }
    }

    public void ReadAll(Action<List<FileRow>> map)
    {
      CheckIsReady();

      lock (_sync)
      {
        // The whole data file is loaded into memory, then every position from Values is mapped out
        // of it.
        var bytes = FileBaseHelper.ReadBytes(_fileNameDb);
        var result = FileBaseHelper.ReadDataFromBytes(bytes, Values.ToList());
        map(result);
      }
    }

    public byte[] ReadBytesAll()
    {
      CheckIsReady();
      return FileBaseHelper.ReadBytes(_fileNameDb);
    }

    private void CheckIsReady()
    {
      if (!_wasLoad)
        throw new InvalidOperationException("Data is not ready " + _fileNameDb);
    }

    public void LoadHeaders(int size)
    {
      if (_wasLoad)
        return;
      var needReindex = false;
      if (File.Exists(_fileNameDbRows))
      {
        lock (_sync)
        {
          using (new TimingLog(_localLogger, "Load headers filebase4 incr", 1000))
          {
            // Starting slots are _size+200 (plus 100, then 100 more); a 2,400-byte rows file gives
            // _size 100 and 300 slots. Resize grows the array when ids go past that.
            if (_size == 0)
            {
              var info = new FileInfo(_fileNameDbRows);
              _size = (int) (info.Length/24);
            }
            _size += 100;
            _rowTermInfo = new RowInfoData[_size + 100];
            FileBaseHelper.ReadHeaderBytes(_fileNameDbRows, Map, null, 500);
            var count = 0;
            var maxDuplicatedId = 0;
            for (var i = 0; i < _maxId; i++)
            {
              // Empty slots give null, which fails the comparison and is skipped; an id counts as
              // duplicated only when its entry holds more than 2 parts.
              var failCount = _rowTermInfo[i]?.GetCount();
              if (failCount > 0)
              {
                if (i > maxDuplicatedId)
                  maxDuplicatedId = i;
                if (failCount > 2)
                  count++;
              }
            }

            // Over 1,000 such ids marks a pending reindex; it runs right away only when _size
            // exceeds twice _maxId or more than 30,000 ids are duplicated. E.g. _maxId 10,000,
            // _size 25,000 and 1,500 duplicates trigger it now.
            if (count > 1000)
            {
              var size32 = _maxId << 1;
              if (_size > size32 || count > 30000)
                needReindex = true;
              _needReindex = true;
              _localLogger?.Info($"{_fileNameDb}:Duplicate count:{count}");
            }
          }
        }
      }

      if (needReindex)
        Reindex();
      _wasLoad = true;
      _state = FileDataBaseState.Ready;
    }

    private void LoadHeaders(string fileNameInfo, ILocalLogger logger = null)
    {
      // Closing the append streams first means the next Write reopens them against the reloaded
      // files.
      CloseStream();
      FileBaseHelper.ReadHeaderBytes(fileNameInfo, Map, null, 500);
    }

    private void CloseStream()
    {
      // Streams are closed and nulled so the FileStreamDb and FileStreamDbRows getters open new
      // ones on the next use.
      _fileStreamDb?.Close();
      _fileStreamDbRows?.Close();
      _fileStreamDb = null;
      _fileStreamDbRows = null;
    }

    private void Map(byte[] rows)
    {
      // The buffer is read as longs in triples of id, start and size. A trailing incomplete triple
      // is logged and rejected: with 7 longs, i = 6 fails 7 > 8 and InvalidDataException is
      // thrown.
      var data = UnsafeMappingHelper.MapLong(rows);
      for (var i = 0; i < data.Length; i += 3)
      {
        if (data.Length > i + 2)
        {
          SetValue(data[i], new RowInfoData()
          {
            Start = data[i + 1],
            Size = (int)data[i + 2]
          });
        }
        else
        {
          var s = $"{_fileNameDb};{data.Length}>{i + 2}";
          _localLogger?.Error(s);
          throw new InvalidDataException("Bad file:" + _fileNameDb);
        }
      }
    }

    /// <summary>
    /// Splits data into batches of 24*size bytes; every full batch runs on Task.Run with its own
    /// offset, and the last, possibly shorter batch runs on the calling thread before all tasks are
    /// awaited. E.g. 30,000 bytes with size 500 start tasks at offsets 0 and 12,000, then handle
    /// 250 entries at 24,000. func receives a count of entries, not bytes.
    /// </summary>
    public static void ReadLinesFromBytes(byte[] data, Action<byte[], int, int, ILocalLogger> func, ILocalLogger logger = null, int size = 500)
    {
      if (!data.FastAny())
        return;

      var batchLength = 24 * size;
      long limit = 0;
      var count = data.Length;
      var tasks = new List<Task>();
      while (count > limit)
      {
        if (count <= batchLength + limit)
        {
          batchLength = (int)(count - limit);
          size = batchLength / 24;
          func.Invoke(data, size, (int)limit, null);
          Task.WaitAll(tasks.ToArray());
          return;
        }

        var batchSize = size;
        var offset = (int)limit;
        tasks.Add(Task.Run(() => func(data, batchSize, offset, null)));
        limit = limit + batchLength;
      }
    }

    public List<FileRowInfo> Write(List<FileRow> values)
    {
      // Null or empty input returns an empty list and leaves _needReindex untouched.
      if (!values.FastAny())
        return new List<FileRowInfo>(0);
      List<FileRowInfo> data;
      // The file append runs under both locks, but the index update runs under _syncWrite alone,
      // so readers can proceed while positions are merged and no other Write or Reindex can start
      // until the new rows are indexed.
      lock (_syncWrite)
      {
        lock (_sync)
        {
          _needReindex = true;
          data = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamDbRows, values);
        }

        if (data.FastAny())
          FillTermInfo(data);
      }
      return data;
    }

    public void Dispose()
    {
      CloseStream();
    }

    /// <summary>
    /// Lazily yields entries holding at least one part, reading the current array field on each
    /// step, so a swap during enumeration changes what follows.
    /// </summary>
    public IEnumerable<FileRowPositionInfo> Values
    {
      get
      {
        for (var i = 0; i < _rowTermInfo.Length; i++)
        {
          var item = _rowTermInfo[i];
          if (item == null)
            continue;
          if (item.GetCount() > 0)
            yield return FileBaseHelper.MapRowPosition(item, i);
        }
      }
    }

    public void Close(bool immediately = false)
    {
      // Unless closing immediately, pending changes are compacted first; after Close the store
      // reports Empty and LoadHeaders must run again before reads, recomputing _size from the rows
      // file.
      if (!immediately && _needReindex)
      {
        //write with full check
        Reindex();
        _needReindex = false;
      }
      lock (_sync)
      {
        _rowTermInfo = new RowInfoData[0];
        _wasLoad = false;
        CloseStream();
        _state = FileDataBaseState.Empty;
        _size = 0;
      }
    }
  }
}
