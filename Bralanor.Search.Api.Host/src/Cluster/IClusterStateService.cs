using System.Threading;
using System.Threading.Tasks;

using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Cluster state operations. Mutations are proposed through the Raft log and
/// applied on every node once committed; any node may transparently forward
/// a mutation to the current leader.
/// </summary>
public interface IClusterStateService
{
    ClusterState State { get; }

    /// <summary>
    /// Any node may call this; a non-leader forwards the mutation to the current leader.
    /// </summary>
    Task<ClusterCommandResult> CreateIndexAsync(CreateClusterIndexRequest request, CancellationToken cancellationToken);

    Task<ClusterCommandResult> DeleteIndexAsync(string name, CancellationToken cancellationToken);

    Task<ClusterCommandResult> AddVoterAsync(string nodeName, CancellationToken cancellationToken);

    Task<ClusterCommandResult> RemoveVoterAsync(string nodeName, CancellationToken cancellationToken);

    /// <summary>
    /// Reported per copy by node name; unlike ShardFailedAsync, it carries no primary term to
    /// check.
    /// </summary>
    Task<ClusterCommandResult> ShardStartedAsync(string indexName, int shard, string nodeName, CancellationToken cancellationToken);

    /// <summary>
    /// Accepted only when the primary term matches the term the shard was
    /// allocated with. A failure report that crosses a re-election
    /// completes as a no-op, so a healthy, re-allocated shard cannot be
    /// demoted by a stale report.
    /// </summary>
    Task<ClusterCommandResult> ShardFailedAsync(string indexName, int shard, string nodeName, long primaryTerm, CancellationToken cancellationToken);

    Task<ClusterCommandResult> MoveShardAsync(ShardMove move, CancellationToken cancellationToken);

    /// <summary>
    /// Forwards a prepared command to the leader (must be called on the leader only).
    /// </summary>
    Task<ClusterCommandResult> ExecuteOnLeaderAsync(ClusterCommand command, CancellationToken cancellationToken);

    Task ReconcileAsync(CancellationToken cancellationToken);
}
