/*
 * Appends rows to a data stream and records for them to a rows stream, and reads rows back either
 * by their piece records or by a table indexed by row id. Every write goes through the first
 * WriteFileRows, which takes the data stream's current length as the first row's start, so the
 * data stream must be positioned at its end; the other write methods wrap it. Reads gather a row's
 * pieces, order them by start offset, seek to each and join their bytes. Records are parsed from
 * raw rows-file bytes by ToRowInfos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Collections;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.FileDataBases
{
    /// <summary>
    /// Reads and writes the row files of the file databases: a data file of row bytes appended one
    /// after another, and a rows file of 24-byte records [id(8) start(8) size(8)] in machine byte
    /// order that says where each row (or each piece of a row written in several parts) lies.
    /// </summary>
    internal static class FileBaseHelper
    {
        /// <summary>
        /// Record length in bytes; rows-file reads hand only whole multiples of it to the parser.
        /// </summary>
        private const int RowInfoSize = 24;

        public static List<FileRowInfo> WriteFileRows(Stream data, Stream rows, IList<FileRow> values)
        {
            var result = new List<FileRowInfo>(values.Count);
            // Start offsets assume the next write lands at data.Length, which holds for streams
            // opened by OpenAppend. Two rows of 5 and 3 bytes written to a data stream of length
            // 100 get records (id, 100, 5) and (id, 105, 3).
            var start = data.Length;
            var header = new byte[values.Count * RowInfoSize];
            var longs = MemoryMarshal.Cast<byte, long>(header.AsSpan());
            var i = 0;
            foreach (var row in values)
            {
                // A row with null bytes writes nothing to data but still gets a record with size
                // 0.
                var bytes = row.bytes ?? Array.Empty<byte>();
                data.Write(bytes, 0, bytes.Length);
                longs[i++] = row.id;
                longs[i++] = start;
                longs[i++] = bytes.Length;
                result.Add(new FileRowInfo { id = row.id, start = start, size = bytes.Length });
                start += bytes.Length;
            }
            // All records go out in one Write after every row's bytes, so the rows stream never
            // names bytes that were not handed to data first.
            rows.Write(header, 0, header.Length);
            data.Flush();
            rows.Flush();
            return result;
        }

        /// <summary>
        /// Writes each document's row (its FileRow, else its short text form) and leaves where it
        /// was written in the document's FileRowInfo.
        /// </summary>
        public static void WriteFileRows(Stream data, Stream rows, IList<IndexDocument> values)
        {
            // Null documents are dropped first, so infos[i] pairs with documents[i] in the loop
            // below.
            var documents = values.Where(x => x != null).ToList();
            var infos = WriteFileRows(data, rows, documents.Select(ToRow).ToList());
            for (var i = 0; i < documents.Count; i++)
            {
                documents[i].FileRowInfo = infos[i];
            }
        }

        public static FileRowInfo[] WriteFileRows(string fileName, string fileNameRowInfo, IList<FileRow> values)
        {
            // Both files open in append mode, so WriteFileRows sees the data file's length as the
            // write position; both are closed when the method returns.
            using var data = OpenAppend(fileName);
            using var rows = OpenAppend(fileNameRowInfo);
            return WriteFileRows(data, rows, values).ToArray();
        }

        public static Task<List<FileRowInfo>> WriteFileRowsAsync(Stream data, Stream rows, IList<FileRow> values)
        {
            // Runs synchronously; the returned task is already complete.
            return Task.FromResult(WriteFileRows(data, rows, values));
        }

        public static void WriteMemoryRows(Stream data, Stream rows, IList<IndexDocument> values)
        {
            WriteFileRows(data, rows, values);
        }

        public static void Write(string fileName, string fileNameRowInfo, IList<FileRow> values)
        {
            WriteFileRows(fileName, fileNameRowInfo, values);
        }

        public static Task WriteAsync(string fileName, string fileNameRowInfo, IList<FileRow> values)
        {
            WriteFileRows(fileName, fileNameRowInfo, values);
            return Task.CompletedTask;
        }

        /// <summary>
        /// With flushToDisk the written bytes are forced to the device.
        /// </summary>
        public static void WriteBytes(FileStream data, FileStream rows, IList<FileRow> values, bool flushToDisk)
        {
            WriteFileRows(data, rows, values);
            // WriteFileRows has already flushed both streams; with flushToDisk true, Flush(true)
            // also asks the OS to write its buffers to the device.
            data.Flush(flushToDisk);
            rows.Flush(flushToDisk);
        }

        /// <summary>
        /// Writes the text to the file, after what it holds when append is set.
        /// </summary>
        public static void Save(string text, string fileName, bool append)
        {
            if (append)
            {
                File.AppendAllText(fileName, text, Encoding.UTF8);
            }
            else
            {
                File.WriteAllText(fileName, text, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Writes the documents' short text forms to data and their places in it to rows, as
        /// ReadLinesMemory and ReadMemoryRows read them back.
        /// </summary>
        public static void ExportDocument(List<IndexDocument> documents, Stream data, Stream rows)
        {
            WriteFileRows(data, rows, documents.Where(x => x != null).Select(x => new FileRow
            {
                id = x.Id,
                bytes = Encoding.UTF8.GetBytes(x.SerializeShortBytes())
            }).ToList());
        }

        /// <summary>
        /// Each item the chain enumerates becomes one FileRowInfo under the given id.
        /// </summary>
        public static FileRowPositionInfo MapRowPosition(RowInfoData data, long id)
        {
            return new FileRowPositionInfo
            {
                id = id,
                items = data.Select(x => new FileRowInfo { id = id, start = x.Start, size = x.Size }).ToList()
            };
        }

        /// <summary>
        /// The pieces of a row from their flat list of start and size pairs.
        /// </summary>
        public static FileRowPositionInfo Map(List<long> pairs, long id)
        {
            var items = new List<FileRowInfo>(pairs.Count / 2);
            // Pairs are read as [start, size], and a trailing unpaired value is ignored. For
            // example, [10, 4, 30, 2] gives a 4-byte piece at 10 and a 2-byte piece at 30.
            for (var i = 0; i + 1 < pairs.Count; i += 2)
            {
                items.Add(new FileRowInfo { id = id, start = pairs[i], size = (int)pairs[i + 1] });
            }
            return new FileRowPositionInfo { id = id, items = items };
        }

        public static FileRowPositionInfo Map(ArrayList<long> pairs, long id)
        {
            var list = new List<long>(pairs.Count);
            for (var i = 0; i < pairs.Count; i++)
            {
                list.Add(pairs[i]);
            }
            return Map(list, id);
        }

        public static FileRowPositionInfo MapRowPosition(List<long> pairs, long id) => Map(pairs, id);

        public static FileRowPositionInfo MapRowPosition(ArrayList<long> pairs, long id) => Map(pairs, id);

        /// <summary>
        /// The chain of the row pieces; null when there are none.
        /// </summary>
        public static RowInfoData GetRowInfoData(IEnumerable<FileRowInfo> items)
        {
            RowInfoData head = null;
            foreach (var item in items ?? Enumerable.Empty<FileRowInfo>())
            {
                if (item == null)
                {
                    continue;
                }
                var data = new RowInfoData { Start = item.start, Size = item.size };
                // The first non-null item becomes the head, and each later one is passed to the
                // head's Add.
                if (head == null)
                {
                    head = data;
                }
                else
                {
                    head.Add(data);
                }
            }
            return head;
        }

        public static byte[] ReadBytes(string fileName)
        {
            using var stream = OpenRead(fileName);
            // The buffer is sized to the file length at the time the file is opened.
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }

        public static Task<byte[]> ReadBytesAsync(string fileName)
        {
            return Task.FromResult(ReadBytes(fileName));
        }

        /// <summary>
        /// Each row with its pieces joined in file order.
        /// </summary>
        public static List<FileRow> ReadBytes(string fileName, List<FileRowPositionInfo> rowInfos)
        {
            using var stream = OpenRead(fileName);
            return ReadBytesFromStream(stream, rowInfos);
        }

        public static List<FileRow> Read(string fileName, List<FileRowPositionInfo> rowInfos)
        {
            return ReadBytes(fileName, rowInfos);
        }

        public static Task<List<FileRow>> ReadAsync(string fileName, List<FileRowPositionInfo> rowInfos)
        {
            return Task.FromResult(ReadBytes(fileName, rowInfos));
        }

        /// <summary>
        /// The rows of the given ids whose pieces the table holds.
        /// </summary>
        public static List<FileRow> Read(string fileName, RowInfoData[] table, List<long> ids)
        {
            // Ids outside the table or with no entry are skipped without error, so the result can
            // be shorter than ids.
            var rowInfos = ids.Where(x => x >= 0 && x < table.Length && table[x] != null)
                .Select(x => MapRowPosition(table[x], x)).ToList();
            return ReadBytes(fileName, rowInfos);
        }

        public static Task<List<FileRow>> ReadAsync(string fileName, List<long>[] table, List<long> ids)
        {
            var rowInfos = ids.Where(x => x >= 0 && x < table.Length && table[x] != null)
                .Select(x => Map(table[x], x)).ToList();
            return Task.FromResult(ReadBytes(fileName, rowInfos));
        }

        /// <summary>
        /// Reads a file of text lines; each is parsed with its line number and nulls are dropped.
        /// </summary>
        public static List<T> Read<T>(string fileName, Func<string, long, T> parse) where T : class
        {
            var result = new List<T>();
            if (!File.Exists(fileName))
            {
                return result;
            }
            // Numbers are zero-based and count every line, including lines whose parse returns
            // null.
            long number = 0;
            foreach (var line in File.ReadLines(fileName, Encoding.UTF8))
            {
                var item = parse(line, number++);
                if (item != null)
                {
                    result.Add(item);
                }
            }
            return result;
        }

        public static List<FileRow> ReadBytesFromStream(byte[] bytes, List<FileRowPositionInfo> rowInfos)
        {
            return ReadDataFromBytes(bytes, rowInfos);
        }

        public static List<FileRow> ReadBytesFromStream(Stream stream, List<FileRowPositionInfo> rowInfos)
        {
            var result = new List<FileRow>(rowInfos.Count);
            foreach (var info in rowInfos)
            {
                // Infos without pieces are skipped, so the result's indexes may not line up with
                // rowInfos.
                if (info?.items == null)
                {
                    continue;
                }
                // Pieces are joined in order of their start offset, not in list order. The stream
                // must be seekable, and a piece reaching past its end makes ReadExactly throw.
                var pieces = info.items.OrderBy(x => x.start).ToList();
                var bytes = new byte[pieces.Sum(x => (long)x.size)];
                var offset = 0;
                foreach (var piece in pieces)
                {
                    stream.Position = piece.start;
                    stream.ReadExactly(bytes, offset, piece.size);
                    offset += piece.size;
                }
                result.Add(new FileRow { id = info.id, bytes = bytes });
            }
            return result;
        }

        public static List<FileRow> ReadDataFromBytes(byte[] bytes, List<FileRowPositionInfo> rowInfos)
        {
            using var stream = new MemoryStream(bytes, false);
            return ReadBytesFromStream(stream, rowInfos);
        }

        public static List<FileRow> ReadDataFromBytes(byte[] bytes, List<long>[] table)
        {
            // The table index is the row id; null or empty entries produce no row.
            var rowInfos = table.Select((x, i) => x == null || x.Count == 0 ? null : Map(x, i)).Where(x => x != null).ToList();
            return ReadDataFromBytes(bytes, rowInfos);
        }

        public static void ReadFileRows(string fileName, List<FileRowPositionInfo> rowInfos, Action<List<FileRow>> map)
        {
            map(ReadBytes(fileName, rowInfos));
        }

        public static List<FileRow> ReadFileRows(string fileName, List<FileRowInfo> rowInfos)
        {
            // Records with the same id are grouped, so the pieces of a row written in several
            // parts come back as one row. Groups keep the order of each id's first record.
            return ReadBytes(fileName, rowInfos.GroupBy(x => x.id)
                .Select(x => new FileRowPositionInfo { id = x.Key, items = x.ToList() }).ToList());
        }

        public static void ReadFileRows(string fileName, List<FileRowInfo> rowInfos, Action<List<FileRow>> map)
        {
            map(ReadFileRows(fileName, rowInfos));
        }

        /// <summary>
        /// Hands the records of a rows file to map in parts of size records (taskLimit records
        /// when given); a record cut off at the end of the file is left out.
        /// </summary>
        public static void ReadHeaderBytes(string fileName, Action<byte[]> map, ILocalLogger logger = null, int size = 500, int taskLimit = 0)
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            // With the default size of 500 records, each part is up to 12000 bytes.
            var records = taskLimit > 0 ? taskLimit : size;
            using var stream = OpenRead(fileName);
            var buffer = new byte[records * RowInfoSize];
            int read;
            // ReadAtLeast without the end-of-stream throw keeps reading until the buffer is full
            // or the file ends, so only the last part can be short.
            while ((read = stream.ReadAtLeast(buffer, buffer.Length, false)) > 0)
            {
                // Trailing bytes that do not make a whole record are dropped. The warning is
                // logged only when a read yields less than one record, and reading stops there.
                var whole = read - read % RowInfoSize;
                if (whole == 0)
                {
                    logger?.Warn($"{fileName}: {read} bytes of a cut off record are left out");
                    break;
                }
                // map gets a copy because buffer is reused for the next part.
                map(buffer.AsSpan(0, whole).ToArray());
            }
        }

        /// <summary>
        /// The records of a rows file as FileRowInfo, in parts of size records.
        /// </summary>
        public static void ReadLines2(string fileName, Action<FileRowInfo[], ILocalLogger> add, ILocalLogger logger, int size)
        {
            ReadHeaderBytes(fileName, bytes => add(ToRowInfos(bytes), logger), logger, size);
        }

        public static void ReadExactly(Stream stream, byte[] buffer, int count)
        {
            stream.ReadExactly(buffer, 0, count);
        }

        /// <summary>
        /// The records of an exported rows stream, in parts of size records.
        /// </summary>
        public static void ReadLinesMemory(Stream rows, Action<List<FileRowInfo>, ILocalLogger> map, int size)
        {
            var buffer = new byte[size * RowInfoSize];
            int read;
            // The loop stops at the first read shorter than one record and drops those bytes
            // without a warning; map is given no logger.
            while ((read = rows.ReadAtLeast(buffer, buffer.Length, false)) >= RowInfoSize)
            {
                map(ToRowInfos(buffer.AsSpan(0, read - read % RowInfoSize).ToArray()).ToList(), null);
            }
        }

        public static List<FileRow> ReadMemoryRows(Stream data, List<FileRowInfo> rows)
        {
            // Each record is read as a row of its own, so a row stored in several records comes
            // back as several FileRows with the same id.
            return ReadBytesFromStream(data, rows.Select(x => new FileRowPositionInfo { id = x.id, items = new List<FileRowInfo> { x } }).ToList());
        }

        private static FileRowInfo[] ToRowInfos(byte[] bytes)
        {
            // Bytes are read as machine-order longs, and Cast leaves out any tail that is not a
            // whole long. The number of whole triples sets the result length.
            var longs = MemoryMarshal.Cast<byte, long>(bytes.AsSpan());
            var result = new FileRowInfo[longs.Length / 3];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = new FileRowInfo { id = longs[i * 3], start = longs[i * 3 + 1], size = (int)longs[i * 3 + 2] };
            }
            return result;
        }

        private static FileRow ToRow(IndexDocument document)
        {
            // A document's existing FileRow is written as it is; otherwise its short text form is
            // encoded as UTF-8.
            return document.FileRow ?? new FileRow
            {
                id = document.Id,
                bytes = Encoding.UTF8.GetBytes(document.SerializeShortBytes())
            };
        }

        private static FileStream OpenAppend(string fileName)
        {
            // Append mode puts the position at the end of the file. The share flags let other
            // handles read, write or delete the file while it is open.
            return new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        }

        private static FileStream OpenRead(string fileName)
        {
            // FileMode.Open throws FileNotFoundException when the file is missing; Read<T> and
            // ReadHeaderBytes check for the file first.
            return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
    }
}
