/*
 * Tracks deleted row ids in two places: a file of 8-byte longs that only grows, and an in-memory
 * dictionary that mirrors it. The constructor creates the directory, and marks the store Ready if
 * the file already exists. LoadHeaders reads the file in fixed-size blocks through ReadLines2 and
 * fills the dictionary through Map. Write appends to the file only the ids the dictionary does not
 * yet hold, then adds them to the dictionary. Write and ContainsKey share the _sync lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.FileDataBases.Entities;

namespace Bralanor.Search.Core.FileDataBases
{
    internal sealed class FileDataBaseDeleted : IDisposable
    {
        private readonly ILocalLogger _localLogger;
        private readonly object _sync = new object();
        private readonly string _fileNameDb;
        private FileDataBaseState _state;
        /// <summary>
        /// Used as a set: both key and value are the deleted id.
        /// </summary>
        private Dictionary<long, long> _rowTermInfo = new Dictionary<long, long>();
        /// <summary>
        /// Set by every write; Close resets it.
        /// </summary>
        private bool _needReindex;

        public FileDataBaseDeleted(string directory, string name, ILocalLogger localLogger)
        {
            _localLogger = localLogger;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _fileNameDb = Path.Combine(directory, name + ".bidb");
            if (File.Exists(_fileNameDb))
            {
                // When the file is absent, _state keeps its default value until LoadHeaders runs.
                _state = FileDataBaseState.Ready;
            }
        }

        public FileDataBaseState State => _state;

        public bool ContainsKey(long id)
        {
            lock (_sync)
            {
                return _rowTermInfo.ContainsKey(id);
            }
        }

        public long Count => _rowTermInfo.Count;

        public List<FileRow> Read(List<FileRowPositionInfo> rowInfos)
        {
            return FileBaseHelper.Read(_fileNameDb, rowInfos);
        }
       
        public void LoadHeaders(int size)
        {
            // Replaces the dictionary with a fresh one sized by the capacity hint, so the file is
            // the only source of ids after loading.
            _rowTermInfo = new Dictionary<long, long>(size);
            using (new TimingLog(_localLogger, "Load headers deleted", 1000))
            {
                LoadHeaders(_fileNameDb);
            }

            _state = FileDataBaseState.Ready;
        }

        public void LoadHeaders(string fileNameInfo, ILocalLogger logger = null)
        {
            ReadLines2(fileNameInfo, Map);
        }

        private void Map(long[] rows, ILocalLogger logger = null)
        {
            foreach (var index in rows)
            {
                _rowTermInfo[index] = index;
            }
        }

        /// <summary>
        /// Reads the file in blocks of size longs (8 * size bytes) and hands each block to func.
        /// For example, a 20000-byte file with size 300 gives eight 2400-byte blocks (19200 bytes),
        /// then one final block of 800 bytes, which is 100 longs.
        /// </summary>
        public static void ReadLines2(string fileName, System.Action<long[], ILocalLogger> func, ILocalLogger logger = null, int size = 300)
        {
            if(File.Exists(fileName) == false)
                return;
            
            using (var stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read))
            {
                var length = stream.Length;
                var i = 8 * size;
                var byteValues = new byte[i];

                long count = 0;
                while (length > count)
                {
                    // Last block: the buffer shrinks to the bytes that remain and size is
                    // recomputed from them, then the method returns.
                    if (length <= i + count)
                    {
                        i = (int) (length - count);
                        byteValues = new byte[i];
                        stream.Read(byteValues, 0, byteValues.Length);
                        size = byteValues.Length / 8;
                        func(FileRowInfo.DeserializeLong(byteValues, size), null);
                        return;
                    }

                    stream.Read(byteValues, 0, byteValues.Length);

                    func(FileRowInfo.DeserializeLong(byteValues, size), null);

                    byteValues = new byte[i];
                    count += i;
                }
            }
        }
        
        public List<long> Write(List<long> values)
        {
            // Empty input returns a new empty list without touching the file.
            if (values.FastAny() == false)
            {
                return new List<long>();
            }

            lock (_sync)
            {
                _needReindex = true;
                // Distinct plus the dictionary filter keep any id already recorded, or repeated in
                // this call, from being appended again.
                var valuesToWrite = values
                    .Distinct()
                    .Where(x => _rowTermInfo.ContainsKey(x) == false)
                    .ToList();
                Write(_fileNameDb,valuesToWrite);

                if (values.FastAny())
                {
                    // Records every id after the append, so later calls filter them out.
                    Map(values.ToArray(), null);
                }
            }

            return values;
        }

        /// <summary>
        /// Appends like Write but does not update the dictionary, so the same id passed in a later
        /// call is appended again.
        /// </summary>
        public void JustWrite(List<long> values)
        {
            lock (_sync)
            {
                _needReindex = true;
                var valuesToWrite = values
                    .Distinct()
                    .Where(x => _rowTermInfo.ContainsKey(x) == false)
                    .ToList();
                Write(_fileNameDb,valuesToWrite);
            }
        }

        /// <summary>
        /// Each value is written as its BitConverter bytes, in the machine's byte order. The stream
        /// is flushed after every 1001 values and once at the end.
        /// </summary>
        private static void Write(string fileNameInfo, IEnumerable<long> values)
        {
            if (values == null)
                return;
            
            using (var stream = new FileStream(fileNameInfo, FileMode.Append, FileAccess.Write))
            {
                var state = 0;

                foreach (var oper in values)
                {
                    var bytes =  BitConverter.GetBytes(oper);
                    
                    stream.Write(bytes, 0, bytes.Length);
                    state++;
                    if (state > 1000)
                    {
                        stream.Flush();
                        state = 0;
                    }
                }

                stream.Flush();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Only the in-memory set is cleared; the file remains, so LoadHeaders can rebuild the set
        /// later.
        /// </summary>
        public void Close()
        {
            if (_needReindex)
            {
                _needReindex = false;
            }

            _rowTermInfo.Clear();
        }
    }
}
