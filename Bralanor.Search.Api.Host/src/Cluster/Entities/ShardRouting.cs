using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>
/// Routing of a single shard: its primary copy and all replica copies.
/// </summary>
public sealed class ShardRouting
{
    public int Shard { get; set; }

    /// <summary>
    /// Primary term of the shard. Incremented on every primary change so a
    /// stale primary can always be told apart from the current one.
    /// </summary>
    public long PrimaryTerm { get; set; }

    /// <summary>
    /// Holds the primary and every replica copy; IsPrimary on each copy tells which one is primary.
    /// </summary>
    public List<ShardCopy>? Copies { get; set; }
}
