using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Written as names in JSON, so renaming a role changes serialized output.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RaftRole
{
    Follower,
    Candidate,
    Leader,
}

/// <summary>
/// Raft node that orders cluster state mutations through a replicated log.
/// </summary>
public interface IRaftNode
{
    RaftRole Role { get; }

    long Term { get; }

    /// <summary>
    /// Null while no leader is known, as during an election.
    /// </summary>
    string? LeaderName { get; }

    long AppliedIndex { get; }

    /// <summary>
    /// Whether there are uncommitted log entries (leader only).
    /// </summary>
    bool HasUncommittedEntries { get; }

    /// <summary>
    /// Current voting members (for the dashboard).
    /// </summary>
    IReadOnlyList<string> Voters { get; }

    void Start();

    Task TickAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A pre-vote request must change no node state, Term included.
    /// </summary>
    VoteResponse HandleVote(VoteRequest request);

    HeartbeatResponse HandleHeartbeat(HeartbeatRequest request);

    InstallSnapshotResponse HandleInstallSnapshot(InstallSnapshotRequest request);

    Task<ClusterCommandResult> ProposeAsync(ClusterCommand command, CancellationToken cancellationToken);

    Task<bool> WaitForAppliedAsync(long index, CancellationToken cancellationToken);

    ClusterStateView GetState();
}
