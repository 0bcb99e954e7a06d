/*
 * Keeps an in-memory index from row id to FileRowInfo, loaded from a .brow file in the given
 * folder and extended by appending new entries to that file. Row contents live in a separate data
 * file, and Read seeks to each entry's start and copies size bytes from there. The index starts
 * empty, so ReadHeaders has to run before lookups find anything. Write appends to the file and
 * then updates the map under the same lock, which keeps file and memory in the same order.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bralanor.Search.Core.FileDataBases.Entities;

internal sealed class HeaderFileDataBase : IDisposable
{
    private readonly string _fileName;
    private readonly string _fileNameRowInfo;
    public long MaxId = 0;
    private readonly object _sync = new();
    public Dictionary<long, FileRowInfo> _rowInfos = [];

    public HeaderFileDataBase(string fileName, string folderName, string name)
    {
        _fileName = fileName;
        _fileNameRowInfo = Path.Combine(folderName, name + ".brow");
    }

    public bool ContainsKey(long id)
    {
        lock (_sync)
        {
            return _rowInfos.ContainsKey(id);
        }
    }
    /// <summary>
    /// Drops the index by swapping in an empty dictionary; ReadHeaders can load it again from the
    /// .brow file.
    /// </summary>
    public void Close() => _rowInfos = [];

    public FileRowInfo this[long id]
    {
        get
        {
            lock (_sync)
            {
                if (_rowInfos.ContainsKey(id))
                {
                    return _rowInfos[id];
                }
            }
            // An id that is not in the index gives null rather than an exception.
            return null;
        }
    }

    public List<FileRow> Read(List<FileRowInfo> rowInfos) => Read(_fileName, rowInfos);

    public void ReadHeaders(int maxId)
    {
        // Sized at maxId plus a margin, so loading ids up to maxId should not need to grow the
        // dictionary.
        _rowInfos = new Dictionary<long, FileRowInfo>(maxId + 100);

        FileBaseHelper.ReadLines2(_fileNameRowInfo, new Action<FileRowInfo[], ILocalLogger>(Add), null, 500);
    }

    private void Add(FileRowInfo[] rows, ILocalLogger localLogger = null)
    {
        for (var i = 0; i < rows.Length; i++)
        {
            var item = rows[i];
            // Uses indexer assignment rather than Add, so when the append-only file holds an id
            // more than once, the last entry read wins.
            _rowInfos[item.id] = item;
        }
    }

    public void Write(List<FileRowInfo> values)
    {
        lock (_sync)
        {
            Write(_fileNameRowInfo, values);
            Add([.. values]);
        }
    }

    public static List<FileRow> Read(string fileName, List<FileRowInfo> rowInfos)
    {
        if (!File.Exists(fileName))
        {
            return new(0);
        }
        var rows = new List<FileRow>();

        using (var stream = new FileStream(fileName,
            FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        {
            foreach (var info in rowInfos)
            {
                var fileRowBytes = new byte[info.size];
                stream.Position = info.start;
                var read = 0;
                // Stream.Read may return fewer bytes than asked for, so it loops until size bytes
                // are read or the end of the file is reached.
                while (read < info.size)
                {
                    var n = stream.Read(fileRowBytes, read, info.size - read);
                    if (n == 0)
                    {
                        break;
                    }
                    read += n;
                }
                // A row cut short by the end of the file is skipped, so the result can be shorter
                // than rowInfos; the other rows keep their order.
                if (read < info.size)
                {
                    continue;
                }
                rows.Add(new FileRow
                {
                    id = info.id,
                    bytes = fileRowBytes
                });
            }
        }
        return rows;
    }

    private void Write(string fileNameInfo, IEnumerable<FileRowInfo> values)
    {
        if (values == null)
        {
            return;
        }

        using (var streamInfo = new FileStream(fileNameInfo,
            FileMode.Append,
            FileAccess.Write))
        {
            int counter = 0;
            foreach (var pos in values)
            {
                var bytes2 = pos.SerializeBytes();
                streamInfo.Write(bytes2, 0, bytes2.Length);
                counter++;

                // Flushes after every 1001 records and once more at the end.
                if (counter > 1000)
                {
                    streamInfo.Flush();
                    counter = 0;
                }
            }
            streamInfo.Flush();
        }
    }

    public void Dispose()
    {

    }
}
