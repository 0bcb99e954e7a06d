using System.Text.Json.Serialization;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>
/// Written as names in JSON, so renaming a state changes serialized output; reordering members does
/// not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShardCopyState
{
    /// <summary>
    /// The shard copy has no data and is not allocated to a node.
    /// </summary>
    Unassigned,

    /// <summary>
    /// The shard copy is recovering data, either from the primary or from a local store.
    /// </summary>
    Initializing,

    /// <summary>
    /// The shard copy is active and can serve reads and writes.
    /// </summary>
    Started,

    /// <summary>
    /// The shard copy is being actively relocated to another node.
    /// </summary>
    Relocating,
}

/// <summary>
/// A single physical copy of a shard (primary or replica).
/// </summary>
public sealed class ShardCopy
{
    public string? NodeName { get; set; }

    public bool IsPrimary { get; set; }

    /// <summary>
    /// A new copy starts unassigned, the zero value, with no node yet.
    /// </summary>
    public ShardCopyState State { get; set; } = ShardCopyState.Unassigned;

    /// <summary>
    /// Node that this copy is being relocated from.
    /// </summary>
    public string? RelocatingFrom { get; set; }
}
