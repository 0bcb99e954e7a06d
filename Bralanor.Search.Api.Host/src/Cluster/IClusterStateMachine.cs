using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Deterministic state machine driven by applying committed log entries.
/// </summary>
public interface IClusterStateMachine
{
    ClusterState State { get; }

    void Restore(RaftSnapshot snapshot);

    /// <summary>
    /// Entries must be applied in log order; determinism keeps every node's state identical.
    /// </summary>
    void Apply(RaftLogEntry entry);
}
