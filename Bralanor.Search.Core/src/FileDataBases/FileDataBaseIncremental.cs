/*
 * Stores rows in an append-only data file (.idb) and their positions in a side file (.brow). It
 * also keeps an in-memory array, indexed by row id, that gives each row's start and size in the
 * data file. Writers append to both files under a write lock, and they update the array only once
 * it counts as loaded. ReadHeaders builds the array from the side file, which holds records of
 * three longs: id, start and size. Readers look up positions in the array and read the data file
 * through their own streams, while Close, Dispose and Drop reset the array and drop the append
 * streams.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.FileDataBases
{
    internal sealed class FileDataBaseIncremental : IFileDataBaseV2, IEnumerable<FileRowPositionInfo>, IEnumerable, IDisposable
    {
        private readonly ILocalLogger _localLogger;

        /// <summary>
        /// Opened lazily with a double-checked lock on _syncLoad. Append mode with write access
        /// only, and the share flags let read streams and deletions work on the same file while it
        /// stays open.
        /// </summary>
        private System.IO.FileStream FileStreamDb
        {
            get
            {
                if (_fileStream == null)
                {
                    lock (_syncLoad)
                    {
                        if (_fileStream == null)
                        {
                            _fileStream = new System.IO.FileStream(_fileName, FileMode.Append, FileAccess.Write,
                                FileShare.ReadWrite | FileShare.Delete);
                        }
                    }
                }

                return _fileStream;
            }
        }

        /// <summary>
        /// Same lazy double-checked opening as FileStreamDb, but for the side file of row
        /// positions.
        /// </summary>
        private System.IO.FileStream FileStreamInfo
        {
            get
            {
                if (_fileStreamInfo == null)
                {
                    lock (_syncLoad)
                    {
                        if (_fileStreamInfo == null)
                        {
#pragma warning disable CA1416
                            // CA1416: This call site is reachable on: 'windows'. 'FileStream.UnixCreate(string, Interop.Sys.OpenFlags, Interop.Sys.Permissions)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                            _fileStreamInfo = new System.IO.FileStream(_fileNameRowInfo, FileMode.Append, FileAccess.Write,
                                FileShare.ReadWrite | FileShare.Delete);
#pragma warning restore CA1416
                        }
                    }
                }

                return _fileStreamInfo;
            }
        }

        private readonly string _fileName;
        private readonly string _fileNameRowInfo;
        private readonly object _sync = new object();
        private readonly object _syncLoad = new object();
        private readonly object _syncWrite = new object();
        /// <summary>
        /// True once the array reflects the side file, or when no data file existed at construction
        /// so there was nothing to load. Writers add rows to the array only while this is true.
        /// </summary>
        private bool _wasLoad;
        private FileStream _fileStream;
        private FileStream _fileStreamInfo;
        /// <summary>
        /// Slot index is the row id, and a null slot means the id is unknown. The array grows
        /// through Resize and is replaced, never cleared in place, by ReadHeaders and CloseStream.
        /// </summary>
        private RowInfoData[] _rowInfos = new RowInfoData[0];
        /// <summary>
        /// Highest row id recorded so far. Starting at -1 makes Count 0 for a new database.
        /// </summary>
        internal long _maxId = -1;
        /// <summary>
        /// Set while Resize copies the array, so that SetValue reads existing slots under _sync
        /// instead of without a lock.
        /// </summary>
        private bool _startResize;

        public FileDataBaseIncremental(string folderName, string name, ILocalLogger localLogger)
        {
            _localLogger = localLogger;
            _fileName = Path.Combine(folderName, name + ".idb");
            _fileNameRowInfo = Path.Combine(folderName, name + ".brow");
            // A missing data file means a new database. Marking it loaded lets writes fill the
            // array at once and makes ReadHeaders return without reading.
            if (!File.Exists(_fileName))
            {
                _wasLoad = true;
            }
        }

        /// <summary>
        /// Ids past the end of the array report false without growing it.
        /// </summary>
        public bool ContainsKey(long id)
        {
            if (id >= _rowInfos.Length)
            {
                return false;
            }
            return _rowInfos[id] != null;
        }

        /// <summary>
        /// Запись в файл
        /// </summary>
        /// <param name="values"></param>
        public void Write(IList<IndexDocument> values)
        {
            if (values == null)
            {
                return;
            }

            bool wasLoad;
            lock (_syncWrite)
            {
                // Both files are appended in one locked step, so rows from concurrent writers do
                // not interleave between the data file and the side file.
                FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
                wasLoad = _wasLoad;
            }

            // Before the side file has been loaded, only the files are written. ReadHeaders later
            // picks these rows up from the side file. The flag is read under the write lock, which
            // ReadHeaders also takes, so each row is added once.
            if (wasLoad)
            {
                FillTermInfo(values);
            }
        }

        /// <summary>
        /// Writes through WriteMemoryRows and then flushes both streams. Flush(false) hands
        /// buffered bytes to the operating system without forcing them to disk, which FlushToDisk
        /// does.
        /// </summary>
        internal void WriteNoSync(IList<IndexDocument> values)
        {
            if (values == null)
            {
                return;
            }

            bool wasLoad;
            lock (_syncWrite)
            {
                wasLoad = _wasLoad;
                var dbStream = this.FileStreamDb;
                var infoStream = this.FileStreamInfo;
                    
                FileBaseHelper.WriteMemoryRows(dbStream, infoStream, values);
                
                dbStream.Flush(false);
                infoStream.Flush(false);
            }

            if (wasLoad)
            {
                FillTermInfo(values);
            }
        }

        /// <summary>
        /// Flushes the side file on a thread-pool task while the data file flushes on the calling
        /// thread, then waits for both. Holding the write lock keeps rows from being appended
        /// mid-flush, and streams never opened are skipped.
        /// </summary>
        internal void FlushToDisk()
        {
            lock (_syncWrite)
            {
                var db = this._fileStream;
                var info = this._fileStreamInfo;
                var infoTask = info != null ? Task.Run(() => info.Flush(true)) : Task.CompletedTask;
                db?.Flush(true);

                infoTask.GetAwaiter().GetResult();
            }
        }


        /// <summary>
        /// Запись в файл
        /// </summary>
        /// <param name="values"></param>
        public void Write(IndexDocument[] values)
        {
            if (values == null)
            {
                return;
            }

            bool wasLoad;
            lock (_syncWrite)
            {
                FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
                wasLoad = _wasLoad;
            }

            if (wasLoad)
            {
                FillTermInfo(values);
            }
        }

        /// <summary>
        /// Clears the array and marks the database unloaded, so the next ReadHeaders rebuilds
        /// positions from the side file.
        /// </summary>
        public void Close(bool immediately = false)
        {
            _rowInfos = new RowInfoData[0];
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
                // Ids beyond the array, empty slots and zero-size entries all yield null.
                if (id >= _rowInfos.Length)
                {
                    return null;
                }

                var tagData = _rowInfos[id];

                if (tagData == null || tagData.Size == 0)
                {
                    return null;
                }

                // The position is mapped with index 0 and then given the requested id.
                var tag = FileBaseHelper.MapRowPosition(tagData, 0);

                tag.id = id;
                return tag;
            }
            set
            {
                // A null value, or items that GetRowInfoData turns into null, leave the entry
                // unchanged. Otherwise SetValue merges the data into the entry.
                if (value == null)
                {
                    return;
                }

                var data = FileBaseHelper.GetRowInfoData(value.items);
                if (data == null)
                {
                    return;
                }

                SetValue(id, data);
            }
        }


        /// <summary>
        /// The first data for an id is stored directly, and later data is added to the existing
        /// entry. Example: with an array of length 3, id 5 triggers Resize to length 10 and is
        /// stored in slot 5.
        /// </summary>
        private void SetValue(long id, RowInfoData items)
        {
            RowInfoData tagList;
            if (_rowInfos.Length <= id || _rowInfos[id] == null)
            {
                Resize(id);

                lock (_sync)
                {
                    // Checked again under _sync because another thread may have filled the slot or
                    // swapped the array since the unlocked check.
                    if (_rowInfos.Length <= id || _rowInfos[id] == null)
                    {
                        _rowInfos[id] = items;
                        return;
                    }

                    tagList = _rowInfos[id];
                }
            }
            // Блокировка записей так как обновление большого буфера занимает много времени
            else if (_startResize)
            {
                lock (_sync)
                {
                    tagList = _rowInfos[id];
                }
            }
            else
            {
                tagList = _rowInfos[id];
            }

            // Locking the entry itself serialises adds to the same id while other ids proceed in
            // parallel.
            lock (tagList)
            {
                tagList.Add(items);
            }
        }

        /// <summary>
        /// Growth rule: an empty array becomes id + 100, an id over one million gets about 1.2 ×
        /// id, and anything else gets 2 × id. Examples: empty array with id 7 gives 107; length 50
        /// with id 60 gives 120; id 2,000,000 gives about 2,400,000.
        /// </summary>
        private void Resize(long id)
        {
            long len = _rowInfos.Length;

            // блокировка если пытаются выполнить несколько операций изменения размера
            if (id < len)
            {
                return;
            }

            lock (_sync)
            {
                len = _rowInfos.Length;
                if (id >= len)
                {
                    _startResize = true;
                    if (len == 0)
                    {
                        len = id + 100;
                    }
                    else if (id > 1_000_000)
                    {
                        len = (int) (id * 1.20f);
                    }
                    else
                    {
                        len = id * 2;
                    }

                    var resize = new RowInfoData[len];
                    for (var i = 0; i < _rowInfos.Length; i++)
                    {
                        if (_rowInfos[i] != null)
                        {
                            resize[i] = _rowInfos[i];
                        }
                    }

                    // The new array is published only after every entry is copied, so readers that
                    // don't lock never see it half filled.
                    _rowInfos = resize;

                    _startResize = false;
                }
            }
        }

        /// <summary>
        /// A lazy walk in id order that skips null entries and those with size zero or less,
        /// passing the slot index as the id.
        /// </summary>
        public IEnumerable<FileRowPositionInfo> Values
        {
            get
            {
                for (var i = 0; i < _rowInfos.Length; i++)
                {
                    var value = _rowInfos[i];
                    if (value == null || value.Size <= 0)
                    {
                        continue;
                    }

                    yield return FileBaseHelper.MapRowPosition(value, i);
                }
            }
        }

        public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
        {
            // Reads by file name through the helper rather than through the write-only append
            // stream.
            return FileBaseHelper.ReadBytes(_fileName, rowInfos);
        }

        /// <summary>
        /// Чтение файла
        /// </summary>
        /// <param name="rowInfos"></param>
        /// <param name="map"></param>
        public void Read(List<FileRowPositionInfo> rowInfos, Action<List<FileRow>> map)
        {
            FileBaseHelper.ReadFileRows(_fileName, rowInfos, map);
        }

        /// <summary>
        /// maxId sizes the new array with 100 spare slots, and larger ids in the file grow it
        /// through Resize. The write lock is taken before the load lock, the same order as in
        /// SaveRowsStream and SaveDataStream.
        /// </summary>
        public void ReadHeaders(int maxId)
        {
            if (_wasLoad)
            {
                return;
            }

            lock (_syncWrite)
            lock (_syncLoad)
            {
                if (_wasLoad)
                {
                    return;
                }

                _rowInfos = new RowInfoData[maxId + 100];
                FileBaseHelper.ReadHeaderBytes(_fileNameRowInfo, Map, null, 500);
                _wasLoad = true;
            }
        }

        public long MaxId
        {
            get { return this._maxId; }
        }

        public long Count
        {
            // Counts ids 0 through MaxId, whether or not every slot is filled: MaxId 9 gives 10.
            get { return _maxId + 1; }
        }

        /// <summary>
        /// Reads each block as longs in groups of three. For example, [4, 1024, 80] records row 4
        /// starting at 1024 with size 80. A trailing group of one or two longs is logged and raises
        /// InvalidDataException.
        /// </summary>
        private void Map(byte[] rows)
        {
            var data = UnsafeMappingHelper.MapLong(rows);
            for (int i = 0, len = data.Length; i < len; i += 3)
            {
                if (len > i + 2)
                {
                    var id = data[i];

                    var item = new RowInfoData
                    {
                        Start = data[i + 1], Size = (int) data[i + 2]
                    };

                    this.SetValue(id, item);

                    if (id > _maxId)
                    {
                        _maxId = id;
                    }

                    continue;
                }

                _localLogger?.Error($"{_fileNameRowInfo};{len}>{i + 2}");
                throw new InvalidDataException("Bad file:" + _fileNameRowInfo);
            }
        }

        public void Write(IList<FileRow> values)
        {
            List<FileRowInfo> rowInfo = null;
            bool wasLoad;
            lock (_syncWrite)
            {
                rowInfo = FileBaseHelper.WriteFileRows(FileStreamDb, FileStreamInfo, values);
                wasLoad = _wasLoad;
            }

            // The helper returns the positions of the rows it wrote. The array is filled only when
            // loaded and when there is at least one position.
            if (wasLoad && rowInfo.FastAny())
            {
                FillTermInfo(rowInfo);
            }
        }

        /// <summary>
        /// Runs over the documents in parallel and skips those without row info. _maxId is raised
        /// under _sync, and each document's FileRowInfo is cleared once recorded. Errors are logged
        /// and rethrown, so they surface from Parallel.ForEach as an AggregateException.
        /// </summary>
        private void FillTermInfo(IEnumerable<IndexDocument> documents)
        {
            Parallel.ForEach(documents, (IndexDocument doc) =>
            {
                if (doc?.FileRowInfo == null)
                {
                    return;
                }

                FileRowInfo rowInfo = doc.FileRowInfo;
                try
                {
                    var id = rowInfo.id;
                    lock (_sync)
                    {
                        if (_maxId < id)
                        {
                            _maxId = id;
                        }
                    }

                    var data = new RowInfoData()
                    {
                        Size = rowInfo.size,
                        Start = rowInfo.start,
                    };
                    this.SetValue(id, data);
                    doc.FileRowInfo = null;
                }
                catch (Exception exc)
                {
                    _localLogger?.Error(exc.Message, exc);
                    throw;
                }
            });
        }

        private void FillTermInfo(List<FileRowInfo> rowInfo)
        {
            // Grouping by id merges all positions for one id into a single RowInfoData, so each id
            // is handled by one iteration. The descending sort makes the groups run from highest
            // id down.
            Parallel.ForEach(rowInfo.OrderByDescending(s => s.id).GroupBy(x => x.id).ToList(), (IGrouping<long, FileRowInfo> row) =>
            {
                try
                {
                    var data = FileBaseHelper.GetRowInfoData(row);
                    if (data == null)
                    {
                        return;
                    }

                    SetValue(row.Key, data);

                    lock (_sync)
                    {
                        if (_maxId < row.Key)
                        {
                            _maxId = row.Key;
                        }
                    }
                }
                catch (Exception exc)
                {
                    _localLogger?.Error(exc.Message, exc);
                    throw;
                }
            });
        }

        public void Dispose()
        {
            CloseStream();
        }

        /// <summary>
        /// Resets _maxId to 0 and clears the array. Nulling the streams after closing them makes
        /// FileStreamDb and FileStreamInfo open new ones on next use.
        /// </summary>
        private void CloseStream()
        {
            _maxId = 0;
            _rowInfos = new RowInfoData[0];

            _fileStream?.Close();

            _fileStream = null;

            _fileStreamInfo?.Close();

            _fileStreamInfo = null;
        }

        public IEnumerator<FileRowPositionInfo> GetEnumerator()
        {
            return Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Stream GetRowsStream()
        {
            // Returns a separate read stream that the caller owns and must dispose. FileMode.Open
            // throws if the file does not exist.
            return new System.IO.FileStream(_fileNameRowInfo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public Stream GetDataStream()
        {
            return new System.IO.FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Replaces the side file with the stream's content. Close resets the array and streams,
        /// and FileStreamInfo then creates a new file in Append mode. The array is not reloaded
        /// here, but since _wasLoad is now false, the next ReadHeaders reads the new content.
        /// </summary>
        public void SaveRowsStream(Stream stream)
        {
            lock (_syncWrite)
            {
                lock (_syncLoad)
                {
                    Close();

                    if (File.Exists(_fileNameRowInfo))
                    {
                        File.Delete(_fileNameRowInfo);
                    }


                    stream.CopyTo(FileStreamInfo);
                    FileStreamInfo.Flush();
                }
            }
        }

        /// <summary>
        /// Replaces the data file in the same way as SaveRowsStream. Close also clears the
        /// in-memory positions.
        /// </summary>
        public void SaveDataStream(Stream stream)
        {
            lock (_syncWrite)
            {
                lock (_syncLoad)
                {
                    Close();
                    if (File.Exists(_fileName))
                    {
                        File.Delete(_fileName);
                    }

                    stream.CopyTo(FileStreamDb);

                    FileStreamDb.Flush();
                }
            }
        }

        /// <summary>
        /// The share mode of the append streams lets the files be deleted while they are open, and
        /// CloseStream then drops the streams and the array.
        /// </summary>
        public void Drop()
        {
            lock (_syncLoad)
            {
                if (File.Exists(_fileName))
                {
                    File.Delete(_fileName);
                }

                if (File.Exists(_fileNameRowInfo))
                {
                    File.Delete(_fileNameRowInfo);
                }

            }
            CloseStream();
        }


        /// <summary>
        /// Loads positions if needed, starting from an array of 100 slots, and takes a snapshot of
        /// Values. It reads rows in batches of 2000, so 4500 rows go to map as 2000, 2000 and 500.
        /// </summary>
        public void Export(Action<List<FileRow>> map)
        {
            if (!this.WasLoad())
            {
                this.ReadHeaders(0);
            }

            var rows = this.Values.ToList();
            for (int i = 0; i < rows.Count; i += 2000)
            {
                var part = rows.GetRange(i, Math.Min(2000, rows.Count - i));
                var values = this.Read(part);
                map.Invoke(values);
            }
        }
    }
}
