using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>
/// Replication of an operation batch from shard primary to a replica.
/// </summary>
public sealed class ReplicateRequest
{
    public string? IndexName { get; set; }

    public int Shard { get; set; }

    /// <summary>
    /// The primary term of the primary performing replication.
    /// Replicas reject requests from an older term.
    /// </summary>
    public long PrimaryTerm { get; set; }

    /// <summary>
    /// Operations of one shard are totally ordered by SeqNo, and the replica applies them in
    /// exactly this order.
    /// </summary>
    public List<ShardOperation>? Operations { get; set; }

    public long GlobalCheckpoint { get; set; }
}
