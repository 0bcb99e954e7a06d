using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>
/// A batch of document operations routed to a single shard primary.
/// </summary>
public sealed class ShardWriteRequest
{
    public string? IndexName { get; set; }

    public int Shard { get; set; }

    /// <summary>
    /// Sent to the shard primary; a node that is no longer primary answers NotPrimary.
    /// </summary>
    public List<ShardOperation>? Operations { get; set; }
}
