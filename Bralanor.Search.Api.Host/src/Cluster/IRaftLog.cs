/*
 * Exposes the log's last index and term, its snapshot base, single and range reads, appending,
 * truncation from an index, compaction into a snapshot and installation of a received snapshot.
 */
using System.Collections.Generic;

using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Persistent Raft log with support for snapshot compaction.
/// </summary>
public interface IRaftLog
{
    long SnapshotIndex { get; }

    long SnapshotTerm { get; }

    RaftSnapshot Snapshot { get; }

    long LastIndex { get; }

    long LastTerm { get; }

    void Load();

    long TermAt(long index);

    RaftLogEntry? Get(long index);

    /// <summary>
    /// maxCount caps how many entries one call returns, starting at index.
    /// </summary>
    List<RaftLogEntry> GetFrom(long index, int maxCount);

    void Append(IReadOnlyList<RaftLogEntry> entries);

    void TruncateFrom(long index);

    void Compact(RaftSnapshot snapshot);

    void InstallSnapshot(RaftSnapshot snapshot);

    /// <summary>
    /// Try pattern: returns whether a voter list was found, giving it and the index it came from.
    /// </summary>
    bool TryFindVoters(out List<string> voters, out long index);
}
