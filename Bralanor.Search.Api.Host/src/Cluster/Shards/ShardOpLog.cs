using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards
{
    /// <summary>
    /// The oplog of one shard copy: one operation per line, a newline
    /// terminates the line. <para/>
    /// The log lays in the folder of the shard copy, in <c>ops.log</c>, next to <c>checkpoint.json</c>.
    /// </summary>
    /// <remarks>
    /// The log is flushed to the disk before the operation is applied to the data,
    /// so the operations can be replayed after a crash.
    /// </remarks>
    public sealed class ShardOpLog
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        // One oplog line: "SeqNo TAB PrimaryTerm TAB JSON", the numbers are written in ASCII.
        private const int MarkInterval          = 1024;
        private const int ReadBufferSize        = 65536;

        private readonly string _folder;
        private readonly string _logPath;
        private readonly string _checkpointPath;
        private readonly List<(long SeqNo, long Offset)> _marks = new List<(long, long)>();

        private long _length;

        public ShardCheckpoint Checkpoint { get; private set; } = new ShardCheckpoint();

        public ShardOpLog(string folder)
        {
            _folder         = folder;
            _logPath        = Path.Combine(folder, "ops.log");
            _checkpointPath = Path.Combine(folder, "checkpoint.json");
        }

        /// <summary>
        /// The seq_no of the last operation in the log.
        /// </summary>
        public long MaxSeqNo { get; private set; }

        /// <summary>
        /// Reads the checkpoint and the oplog from the disk. <para/>
        /// The partial line of the last operation (a crash while writing) is cut off.
        /// </summary>
        public void Load()
        {
            Checkpoint = ReadCheckpoint();
            MaxSeqNo   = 0;
            _length    = 0;
            _marks.Clear();

            if (File.Exists(_logPath))
            {
                // The log is accepted only from seq_no 1 upward with no gaps; the first unparsable
                // or out-of-order line ends the load.
                foreach (var (offset, data) in ReadLines(0))
                {
                    if (!TryParseHeader(data, out var seqNo, out _, out _))
                        break; // partial or broken line

                    if (seqNo != MaxSeqNo + 1)
                        break; // gap in the sequence — the rest must not be trusted

                    AddMark(seqNo, offset);
                    MaxSeqNo = seqNo;
                    // The +1 counts the newline that ReadLines strips from each line.
                    _length  = offset + data.Length + 1;
                }

                // Everything after the last accepted operation — a broken tail
                using (var cut = new FileStream(_logPath, FileMode.Open, FileAccess.Write, FileShare.Read))
                    if (cut.Length > _length)
                        cut.SetLength(_length);
            }

            // The checkpoints are clamped to MaxSeqNo, so they never point past operations the log
            // actually holds; for example, a saved local checkpoint of 120 with a log that ends at
            // 100 becomes 100.
            Checkpoint.LocalCheckpoint  = Math.Min(Checkpoint.LocalCheckpoint, MaxSeqNo);
            Checkpoint.GlobalCheckpoint = Math.Min(Checkpoint.GlobalCheckpoint, MaxSeqNo);
        }

        /// <summary>
        /// Adds operations to the log: the file is flushed on the disk, and only then the operation is applied to the data.
        /// </summary>
        public void Append(IReadOnlyList<ShardOperation> operations)
        {
            // The batch has to continue the log with no gaps: when MaxSeqNo is 10, the operations
            // must carry 11, 12, 13 and so on, or nothing is written.
            for (var i = 0; i < operations.Count; i++)
                if (operations[i].SeqNo != MaxSeqNo + 1 + i)
                    throw new InvalidOperationException($"Shard operation {operations[i].SeqNo} does not follow {MaxSeqNo + i}");

            Directory.CreateDirectory(_folder);

            using (var stream = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                foreach (var operation in operations)
                {
                    var line = FormatLine(operation);

                    // The mark is added before the write, so a failed write can leave marks and
                    // _length ahead of the file until the next Load.
                    AddMark(operation.SeqNo, _length);

                    stream.Write(line, 0, line.Length);

                    _length   += line.Length;
                    MaxSeqNo   = operation.SeqNo;
                }

                // Flush(true) also flushes the operating system buffers to the disk, which is what
                // makes the replay after a crash possible.
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Returns the operations starting from the specified seq_no, in the seq_no order.
        /// </summary>
        public List<ShardOperation> ReadFrom(long fromSeqNo, int maxCount)
        {
            var result = new List<ShardOperation>();

            // A seq_no of 0 or less starts from the first line in the log.
            if (fromSeqNo > MaxSeqNo || maxCount <= 0)
                return result;

            // The read starts at the nearest mark at or before fromSeqNo, so earlier lines of that
            // block are skipped below.
            foreach (var (_, data) in ReadLines(FindOffset(fromSeqNo)))
            {
                if (!TryParseHeader(data, out var seqNo, out _, out var bodyStart))
                    break;

                if (seqNo < fromSeqNo)
                    continue;

                // The body is deserialized from the JSON part of the line; the tab-separated
                // header is skipped through bodyStart.
                result.Add(JsonSerializer.Deserialize<ShardOperation>(data.AsSpan(bodyStart), _options));

                if (result.Count >= maxCount)
                    break;
            }

            return result;
        }

        /// <summary>
        /// The term of the operation by its seq_no: a primary compares it with its own term, and a replica compares it with the one of its log.
        /// </summary>
        /// <returns>
        /// <c>0</c> for a seq_no of 0 or less, <c>-1</c> if there is no operation with that seq_no in the log.
        /// </returns>
        public long TermAt(long seqNo)
        {
            if (seqNo <= 0)
                return 0;

            if (seqNo > MaxSeqNo)
                return -1;

            foreach (var (_, data) in ReadLines(FindOffset(seqNo)))
            {
                if (!TryParseHeader(data, out var lineSeqNo, out var term, out _))
                    break;

                if (lineSeqNo == seqNo)
                    return term;
            }

            return -1;
        }

        public void SaveCheckpoint()
        {
            Directory.CreateDirectory(_folder);

            var tempPath = _checkpointPath + ".tmp";

            // The checkpoint is written to a temporary file and then renamed over the old one, so
            // a crash leaves either the old or the new checkpoint, never half a file.
            File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(Checkpoint, _options));
            File.Move(tempPath, _checkpointPath, overwrite: true);
        }

        /// <summary>
        /// Clears the log and the checkpoint (the copy is rebuilt from the primary snapshot).
        /// </summary>
        public void Clear()
        {
            // The log is deleted before the checkpoint; the in-memory state is reset only after
            // both files are gone.
            if (File.Exists(_logPath))
                File.Delete(_logPath);

            if (File.Exists(_checkpointPath))
                File.Delete(_checkpointPath);

            MaxSeqNo = 0;
            _length  = 0;
            _marks.Clear();
            Checkpoint = new ShardCheckpoint();
        }

        private ShardCheckpoint ReadCheckpoint()
        {
            try
            {
                return File.Exists(_checkpointPath)
                    ? JsonSerializer.Deserialize<ShardCheckpoint>(File.ReadAllBytes(_checkpointPath), _options) ?? new ShardCheckpoint()
                    : new ShardCheckpoint();
            }
            catch (JsonException)
            {
                return new ShardCheckpoint(); // the checkpoint is damaged — start from an empty one
            }
        }

        private void AddMark(long seqNo, long offset)
        {
            // seq_no starts at 1, so the subtraction puts the marks on 1, 1025, 2049 and so on;
            // seq_no 1 always gets a mark at offset 0.
            if ((seqNo - 1) % MarkInterval == 0)
                _marks.Add((seqNo, offset));
        }

        /// <summary>
        /// The position of the nearest mark whose seq_no is not greater than the required one.
        /// </summary>
        private long FindOffset(long seqNo)
        {
            var left   = 0;
            var right  = _marks.Count - 1;
            // With no mark at or below seqNo the search returns offset 0, the start of the file.
            var offset = 0L;

            while (left <= right)
            {
                var middle = (left + right) / 2;

                if (_marks[middle].SeqNo <= seqNo)
                {
                    offset = _marks[middle].Offset;
                    left   = middle + 1;
                }
                else
                    right = middle - 1;
            }

            return offset;
        }

        /// <summary>
        /// Returns the lines of the log starting from the specified position, together with the positions of those lines inside the file.
        /// </summary>
        private IEnumerable<(long Offset, byte[] Line)> ReadLines(long offset)
        {
            if (!File.Exists(_logPath))
                yield break;

            // FileShare.ReadWrite lets the reader open the file while Append holds it open for
            // writing.
            using (var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = offset;

                var buffer   = new byte[ReadBufferSize];

                using (var pending = new MemoryStream())
                {
                    var pendingStart = offset;

                    while (true)
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);

                        if (read <= 0)
                            break;

                        int start = 0;

                        for (var i = 0; i < read; i++)
                        {
                            if (buffer[i] != (byte)'\n')
                                continue;

                            pending.Write(buffer, start, i - start);

                            var line = pending.ToArray();

                            yield return (pendingStart, line);

                            // This offset assumes each line ends with a single newline byte; the
                            // bytes left after the last newline are never returned, so a partial
                            // tail line is invisible to the callers.
                            pendingStart += line.Length + 1;
                            pending.SetLength(0);

                            start = i + 1;
                        }

                        pending.Write(buffer, start, read - start);
                    }
                }
            }
        }

        private static byte[] FormatLine(ShardOperation operation)
        {
            // The numbers are written with the current culture's formatting, which for seq_no and
            // term values gives plain ASCII digits.
            var prefix = Encoding.ASCII.GetBytes($"{operation.SeqNo}\t{operation.PrimaryTerm}\t");
            var body   = JsonSerializer.SerializeToUtf8Bytes(operation, _options);
            var line   = new byte[prefix.Length + body.Length + 1];

            prefix.CopyTo(line, 0);
            body.CopyTo(line, prefix.Length);
            line[line.Length - 1] = (byte)'\n';

            return line;
        }

        private static bool TryParseHeader(byte[] line, out long seqNo, out long term, out int bodyStart)
        {
            seqNo     = 0;
            term      = 0;
            bodyStart = 0;

            var span = line.AsSpan();

            // The header needs digits followed by a tab; a line cut off before the tab is
            // rejected, which is how Load finds a broken tail.
            if (!Utf8Parser.TryParse(span, out seqNo, out var consumed) || consumed >= span.Length || span[consumed] != (byte)'\t')
                return false;

            var rest = span.Slice(consumed + 1);

            if (!Utf8Parser.TryParse(rest, out term, out var consumedTerm) || consumedTerm >= rest.Length || rest[consumedTerm] != (byte)'\t')
                return false;

            bodyStart = consumed + 1 + consumedTerm + 1;

            return true;
        }
    }
}
