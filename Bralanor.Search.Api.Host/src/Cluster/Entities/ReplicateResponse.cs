namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class ReplicateResponse
{
    public bool Success { get; set; }

    /// <summary>
    /// Replica local checkpoint is too far behind: it needs recovery
    /// rather than individual operation replication.
    /// </summary>
    public bool NeedsRecovery { get; set; }

    /// <summary>
    /// The request carried a stale primary term. The replica rejected it:
    /// the publisher is a former primary and must stop publishing.
    /// </summary>
    public bool StalePrimary { get; set; }

    /// <summary>
    /// The replica's own checkpoint; when NeedsRecovery is set, it is too far behind for operation
    /// replication.
    /// </summary>
    public long LocalCheckpoint { get; set; }
}
