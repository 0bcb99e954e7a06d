/*
 * Keeps an in-memory map from row id to the location of that row's bytes in a data file, backed by
 * an append-only side file of location records. ReadHeaders rebuilds the map from the side file,
 * and Write appends records and then adds them to the map while holding _sync, which ContainsKey
 * and the indexer also take. Read fetches row bytes by those locations. RowInfoData is a separate
 * linked list of start and size pairs that enumerates in ascending start order.
 */
using System.Linq;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.FileDataBases.Entities;

internal sealed class HeaderFileDataBase : IDisposable
{
    private readonly string _fileName;
    private readonly string _fileNameRowInfo;
    private readonly object _sync = new();
    public Dictionary<long, FileRowInfo> _rowInfos = new();
    public long MaxId;

    public HeaderFileDataBase(string fileName, string folderName, string name)
    {
        _fileName = fileName;
        _fileNameRowInfo = Path.Combine(folderName, name + ".brow");
    }

    public bool ContainsKey(long id)
    {
        lock (_sync) return _rowInfos.ContainsKey(id);
    }

    public void Close()
    {
        _rowInfos = new Dictionary<long, FileRowInfo>();
    }

    public FileRowInfo? this[long id]
    {
        get { lock (_sync) return _rowInfos.ContainsKey(id) ? _rowInfos[id] : null; }
    }

    public List<FileRow> Read(List<FileRowInfo> rowInfos)
    {
        return Read(_fileName, rowInfos);
    }

    public void ReadHeaders(int maxId)
    {
        // ReadLines2 passes the parsed records from the side file to Add, batch by batch.
        _rowInfos = new Dictionary<long, FileRowInfo>(maxId + 100);
        FileBaseHelper.ReadLines2(_fileNameRowInfo, Add, null, 500);
    }

    private void Add(FileRowInfo[] rows, ILocalLogger? localLogger = null)
    {
        // A later record for an id replaces an earlier one, so when a row's location is appended
        // again the newest one wins.
        foreach (var fileRowInfo in rows) _rowInfos[fileRowInfo.id] = fileRowInfo;
    }

    public void Write(List<FileRowInfo> values)
    {
        lock (_sync)
        {
            Write(_fileNameRowInfo, values);
            // The file is appended before the map changes, both under _sync, so lookups, which
            // also take _sync, see either neither or both.
            Add(values.ToArray());
        }
    }

    public static List<FileRow> Read(string fileName, List<FileRowInfo> rowInfos)
    {
        if (!File.Exists(fileName)) return new List<FileRow>(0);
        var rows = new List<FileRow>();
        // Shared read, write and delete access lets other handles keep writing to or replacing the
        // file while rows are read.
        using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            foreach (var info in rowInfos)
            {
                var buffer = new byte[info.size];
                stream.Position = info.start;
                // A row cut short by the end of the file is skipped.
                if (stream.ReadAtLeast(buffer, info.size, false) < info.size) continue;
                rows.Add(new FileRow { id = info.id, bytes = buffer });
            }
        }

        return rows;
    }

    private void Write(string fileNameInfo, IEnumerable<FileRowInfo> values)
    {
        if (values == null) return;
        using (var streamInfo = new FileStream(fileNameInfo, FileMode.Append, FileAccess.Write))
        {
            var i = 0;
            foreach (var value in values)
            {
                var bytesInfo = value.SerializeBytes();
                streamInfo.Write(bytesInfo, 0, bytesInfo.Length);
                i++;
                // i passes 1000 on the 1001st record, so the stream is flushed every 1001 records
                // and once more at the end.
                if (i > 1000)
                {
                    streamInfo.Flush();
                    i = 0;
                }
            }

            streamInfo.Flush();
        }
    }

    public void Dispose()
    {
    }
}

internal sealed class RowInfoData : IEnumerable<RowInfoData>
{
    public long Start;
    public int Size;

    public RowInfoData? Next;

    /// <summary>
    /// Counts only the nodes after this one: for A → B → C, A gives 1 + (1 + 0) = 2.
    /// </summary>
    public int GetCount()
    {
        if (Next == null) return 0;

        return 1 + Next.GetCount();
    }

    public void Add(RowInfoData next)
    {
        // Inserts next right after this node: A → B followed by Add(C) gives A → C → B,
        // overwriting next's own Next.
        if (Next != null)
        {
            next.Next = Next;
            Next = next;
            return;
        }

        Next = next;
    }

    public IEnumerator<RowInfoData> GetEnumerator()
    {
        var res = new List<RowInfoData>();
        for (RowInfoData? item = this; item != null; item = item.Next) res.Add(item);

        // Collects this node and all its followers, then yields them by ascending Start, whatever
        // the link order.
        return res.OrderBy(x => x.Start).GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
