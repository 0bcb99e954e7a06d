/*
 * Keeps an in-memory map from row id to FileRowInfo header for a pair of files built from the
 * folder and name: a data file and a header file. ReadHeaders fills the map once, under a lock, by
 * streaming the header file through FileBaseHelper.ReadLines2 into Add. Write hands new rows to
 * FileBaseHelper.WriteFileRows and merges the headers it returns. Row contents are read with
 * FileBaseHelper using header lists the caller supplies. Close forgets the map so the next
 * ReadHeaders reloads it, while Drop deletes both files but keeps the map; the stream and export
 * members throw NotSupportedException.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;

namespace Bralanor.Search.Core.FileDataBases
{
    internal sealed class FileDataBaseV2 : IEnumerable<FileRowInfo>, IDisposable
    {
        private readonly string _fileName;
        private readonly string _fileNameRowInfo;

        private readonly object _sync = new();
        private readonly object _syncLoad = new();
        private bool _wasLoad;
        public long MaxId;

        /// <summary>
        /// Close and ReadHeaders swap in a new dictionary rather than clearing this one, so
        /// anything already holding the old instance keeps seeing the old headers.
        /// </summary>
        private Dictionary<long, FileRowInfo> _rowInfos = new();

        public FileDataBaseV2(string folderName, string name)
        {
            _fileName = Path.Combine(folderName, $"{name}.idb");
            _fileNameRowInfo = Path.Combine(folderName, $"{name}.brow");
        }

        public bool ContainsKey(long id)
        {
            return _rowInfos.ContainsKey(id);
        }

        public void Close()
        {
            // Clears the in-memory headers and the loaded flag, so ReadHeaders will reload them
            // afterwards.
            lock (_syncLoad)
            {
                _rowInfos = new Dictionary<long, FileRowInfo>();
                _wasLoad = false;
            }
        }

        public bool WasLoad()
        {
            return _wasLoad;
        }

        public FileRowInfo this[long id]
        {
            // An unknown id yields null instead of a KeyNotFoundException.
            get => _rowInfos.ContainsKey(id) ? _rowInfos[id] : null;
            // Adds or replaces the header in memory only; no file is written.
            set => _rowInfos[id] = value;
        }

        public IEnumerable<FileRowInfo> Values => _rowInfos.Values;

        public List<FileRow> Read(List<FileRowInfo> rowInfos)
        {
            return FileBaseHelper.ReadFileRows(_fileName, rowInfos);
        }

        public void Read(List<FileRowInfo> rowInfos, Action<List<FileRow>> map)
        {
            FileBaseHelper.ReadFileRows(_fileName, rowInfos, map);
        }

        public void ReadHeaders(int maxId)
        {
            // The check before the lock skips locking once loaded, and the second check inside
            // stops a thread that waited on the lock from loading again after another thread
            // finished.
            if (_wasLoad)
            {
                return;
            }


            lock (_syncLoad)
            {
                if (_wasLoad)
                {
                    return;
                }


                // maxId only sizes the dictionary: maxId 1000 gives capacity 1100, and a maxId
                // below -100 gives a negative capacity, which the Dictionary constructor rejects.
                _rowInfos = new Dictionary<long, FileRowInfo>(maxId + 100);

                FileBaseHelper.ReadLines2(_fileNameRowInfo, Add, null, 500);

                // The flag is set only after reading returns, so if ReadLines2 throws it stays
                // false and a later call tries the whole load again.
                _wasLoad = true;
            }
        }

        private void Add(FileRowInfo[] rows, ILocalLogger localLogger = null)
        {
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                // A later header with the same id replaces the earlier one, so the last entry read
                // or written wins.
                _rowInfos[row.id] = row;
            }
        }

        public void Write(List<FileRow> values)
        {
            // Holding _syncLoad keeps the merge from landing in a map that ReadHeaders or Close is
            // replacing at the same moment.
            lock (_syncLoad)
            {
                var rowInfos = FileBaseHelper.WriteFileRows(_fileName, _fileNameRowInfo, values);

                Add(rowInfos);
            }
        }

        public void Dispose()
        {
            
        }

        public IEnumerator<FileRowInfo> GetEnumerator()
        {
            // The enumerator walks the dictionary current at this call; adding through Write or
            // the indexer while it runs makes Dictionary throw InvalidOperationException.
            return _rowInfos.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Stream GetRowsStream()
        {
            throw new System.NotSupportedException();
        }

        public Stream GetDataStream()
        {
            throw new System.NotSupportedException();
        }

        public void SaveRowsStream(Stream stream)
        {
            throw new System.NotSupportedException();
        }

        public void SaveDataStream(Stream stream)
        {
            throw new System.NotSupportedException();
        }

        public void Drop()
        {
            // Only the files go; the headers in memory and the loaded flag stay until Close.
            lock (_syncLoad)
            {
                if (File.Exists(_fileName)) File.Delete(_fileName);
                if (File.Exists(_fileNameRowInfo)) File.Delete(_fileNameRowInfo);
            }
        }

        public void Export(Action<List<FileRow>> map)
        {
            throw new System.NotSupportedException();
        }
    }
}
