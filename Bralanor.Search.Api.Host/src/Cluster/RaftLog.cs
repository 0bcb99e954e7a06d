/*
 * Keeps a Raft node's log in memory and on disk, holding only the entries that follow the last
 * snapshot, so list position i carries index SnapshotIndex + 1 + i. Load must run before any other
 * use: it reads the snapshot, then the log lines, and stops at the first line that cannot be read
 * or does not follow on. Append adds lines to the end of the file, while TruncateFrom, Compact and
 * InstallSnapshot change the list and rewrite the whole file through a temp file that is then
 * moved over the old one. Every public member that reads or changes the entries takes _sync, and
 * Find, WriteSnapshot and Rewrite expect the caller to hold it already.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster
{
    /// <summary>
    /// Raft log kept in the cluster data folder: "raft.log" holds the entries after the snapshot,
    /// one JSON line each and appended as they come; "raft.snapshot" holds the last snapshot.
    /// Truncation and compaction rewrite the log file through a temp file.
    /// </summary>
    public sealed class RaftLog : IRaftLog
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly string _logPath;
        private readonly string _snapshotPath;
        private readonly object _sync = new object();
        /// <summary>
        /// Consecutive entries after the snapshot, ordered by Index; the position arithmetic in
        /// Find and GetFrom relies on this.
        /// </summary>
        private List<RaftLogEntry> _entries = new List<RaftLogEntry>();
        private RaftSnapshot _snapshot;

        public RaftLog(ClusterSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            _logPath = Path.Combine(settings.DataFolder, "raft.log");
            _snapshotPath = Path.Combine(settings.DataFolder, "raft.snapshot");
        }

        /// <summary>
        /// 0 when there is no snapshot, so the first entry of a fresh log has index 1.
        /// </summary>
        public long SnapshotIndex => _snapshot?.Index ?? 0;

        public long SnapshotTerm => _snapshot?.Term ?? 0;

        public RaftSnapshot Snapshot => _snapshot;

        /// <summary>
        /// When no entries follow the snapshot, the snapshot's index is the last one; a fresh log
        /// reports 0.
        /// </summary>
        public long LastIndex
        {
            get
            {
                lock (_sync)
                    return _entries.Count > 0 ? _entries[^1].Index : SnapshotIndex;
            }
        }

        public long LastTerm
        {
            get
            {
                lock (_sync)
                    return _entries.Count > 0 ? _entries[^1].Term : SnapshotTerm;
            }
        }

        public void Load()
        {
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                // The snapshot is read before the log lines because the filter below compares each
                // line with its index.
                _snapshot = File.Exists(_snapshotPath)
                    ? JsonSerializer.Deserialize<RaftSnapshot>(File.ReadAllBytes(_snapshotPath), _options)
                    : null;
                _entries = new List<RaftLogEntry>();
                if (!File.Exists(_logPath))
                    return;
                foreach (var line in File.ReadLines(_logPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    RaftLogEntry entry;
                    try
                    {
                        entry = JsonSerializer.Deserialize<RaftLogEntry>(line, _options);
                    }
                    catch (JsonException)
                    {
                        // A line cut off by a crash ends the log.
                        break;
                    }
                    // Only the entries that continue the snapshot and each other are kept.
                    if (entry == null || entry.Index <= SnapshotIndex)
                        continue;
                    // An entry that skips or repeats an index ends loading. With the snapshot at
                    // 10 and lines for 11, 12 and 14, only 11 and 12 are kept.
                    if (entry.Index != (_entries.Count > 0 ? _entries[^1].Index : SnapshotIndex) + 1)
                        break;
                    _entries.Add(entry);
                }
            }
        }

        /// <summary>
        /// The term of the entry at index; the snapshot's term at its index, 0 for an index the
        /// log does not hold.
        /// </summary>
        public long TermAt(long index)
        {
            lock (_sync)
            {
                // The snapshot's own index has no entry in the list, so its term comes from the
                // snapshot. An index before the snapshot or past LastIndex gives 0.
                if (index == SnapshotIndex)
                    return SnapshotTerm;
                return Find(index)?.Term ?? 0;
            }
        }

        public RaftLogEntry Get(long index)
        {
            lock (_sync)
                return Find(index);
        }

        public List<RaftLogEntry> GetFrom(long index, int maxCount)
        {
            lock (_sync)
            {
                // With the snapshot at 10, a request from index 13 skips 2 entries and starts at
                // the entry for 13. An index at or before the snapshot starts at the first held
                // entry, and at most maxCount entries are returned.
                var from = (int)Math.Max(0, index - SnapshotIndex - 1);
                return _entries.Skip(from).Take(maxCount).ToList();
            }
        }

        public void Append(IReadOnlyList<RaftLogEntry> entries)
        {
            if (entries == null || entries.Count == 0)
                return;
            lock (_sync)
            {
                // The entries go into memory as they are, without an index check, so the caller
                // must pass entries that continue from LastIndex. Otherwise list positions stop
                // matching indexes.
                _entries.AddRange(entries);
                using var stream = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                foreach (var entry in entries)
                {
                    var line = JsonSerializer.SerializeToUtf8Bytes(entry, _options);
                    stream.Write(line);
                    stream.WriteByte((byte)'\n');
                }
                // Flush(true) also flushes the operating system's buffers to the device before the
                // lock is released.
                stream.Flush(true);
            }
        }

        public void TruncateFrom(long index)
        {
            lock (_sync)
            {
                // Drops the entry at index and every entry after it, then rewrites the file to
                // match.
                _entries = _entries.Where(x => x.Index < index).ToList();
                Rewrite();
            }
        }

        public void Compact(RaftSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            lock (_sync)
            {
                // A snapshot that is not newer than the current one is ignored, so compaction
                // never moves backwards.
                if (snapshot.Index <= SnapshotIndex)
                    return;
                // The snapshot is saved before the log is rewritten. If the process stops between
                // the two steps, Load skips the stale lines that the new snapshot already covers.
                WriteSnapshot(snapshot);
                _entries = _entries.Where(x => x.Index > snapshot.Index).ToList();
                Rewrite();
            }
        }

        /// <summary>
        /// Takes a snapshot sent by the leader. The entries after it stay only when the log holds
        /// the snapshot's last entry with the same term.
        /// </summary>
        public void InstallSnapshot(RaftSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            lock (_sync)
            {
                // Find still uses the old snapshot's base here, so the lookup sees the current
                // list before anything is changed.
                var last = Find(snapshot.Index);
                _entries = last != null && last.Term == snapshot.Term
                    ? _entries.Where(x => x.Index > snapshot.Index).ToList()
                    : new List<RaftLogEntry>();
                WriteSnapshot(snapshot);
                Rewrite();
            }
        }

        /// <summary>
        /// The voters of the last configuration entry (Bootstrap or SetVoters with voters) of the
        /// log, else those of the snapshot.
        /// </summary>
        public bool TryFindVoters(out List<string> voters, out long index)
        {
            lock (_sync)
            {
                // The scan runs from the newest entry so the latest configuration wins; commands
                // of other types, and ones with no voters, are passed over.
                for (var i = _entries.Count - 1; i >= 0; i--)
                {
                    var command = _entries[i].Command;
                    if ((command?.Type == ClusterCommandType.Bootstrap || command?.Type == ClusterCommandType.SetVoters)
                        && command.Voters != null)
                    {
                        voters = command.Voters.ToList();
                        index = _entries[i].Index;
                        return true;
                    }
                }
                // A snapshot with no voters counts as no configuration, and the method returns
                // false with an empty list and index 0.
                if (_snapshot?.State?.Voters?.Count > 0)
                {
                    voters = _snapshot.State.Voters.ToList();
                    index = _snapshot.Index;
                    return true;
                }
                voters = new List<string>();
                index = 0;
                return false;
            }
        }

        private RaftLogEntry Find(long index)
        {
            // Example: with the snapshot at 10, index 12 gives position 1, the second held entry.
            // Indexes at or before 10 give negative positions and return null.
            var position = index - SnapshotIndex - 1;
            return position >= 0 && position < _entries.Count ? _entries[(int)position] : null;
        }

        private void WriteSnapshot(RaftSnapshot snapshot)
        {
            var temp = _snapshotPath + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(snapshot, _options));
            // The bytes are written to a temp file that is then moved over the target with
            // overwrite, so the target is never left holding a half-written snapshot.
            File.Move(temp, _snapshotPath, true);
            _snapshot = snapshot;
        }

        /// <summary>
        /// Writes the whole in-memory list to a temp file, flushes it to the device and then
        /// replaces raft.log. It runs after every change that removes entries, because an
        /// append-only write cannot express a removal.
        /// </summary>
        private void Rewrite()
        {
            var temp = _logPath + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (var entry in _entries)
                {
                    stream.Write(JsonSerializer.SerializeToUtf8Bytes(entry, _options));
                    stream.WriteByte((byte)'\n');
                }
                stream.Flush(true);
            }
            File.Move(temp, _logPath, true);
        }
    }
}
