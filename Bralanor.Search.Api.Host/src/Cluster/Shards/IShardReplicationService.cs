using System.Threading;
using System.Threading.Tasks;

using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>
/// Primary writes, replica apply, and recovery of lagging replicas; replicas reject replication
/// carrying an older primary term.
/// </summary>
public interface IShardReplicationService
{
    /// <summary>
    /// Executes a write on the local shard primary replica.
    /// </summary>
    Task<ShardWriteResult> WriteAsync(ShardWriteRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Replica side of replication: applies the operations in exact order
    /// (or requests a file recovery if the local checkpoint is too far behind).
    /// </summary>
    Task<ReplicateResponse> HandleReplicateAsync(ReplicateRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Primary side of recovery: takes a shared shard lock, merges segments
    /// and transfers the on-disk store to a lagging replica.
    /// </summary>
    Task<RecoveryResponse> HandleRecoveryAsync(RecoveryRequest request, CancellationToken cancellationToken);
}
