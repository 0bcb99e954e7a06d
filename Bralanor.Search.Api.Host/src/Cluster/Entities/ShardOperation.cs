using System.Text.Json.Serialization;

using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>
/// Written as names in JSON, so renaming a value changes serialized operations.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShardOperationType
{
    Index,

    Delete,
}

/// <summary>
/// A single document operation inside a shard's translog.
/// Operations of one shard are totally ordered by <see cref="SeqNo"/>.
/// </summary>
public sealed class ShardOperation
{
    public long SeqNo { get; set; }

    public long PrimaryTerm { get; set; }

    /// <summary>
    /// Stays Index when the incoming JSON carries no Type.
    /// </summary>
    public ShardOperationType Type { get; set; } = ShardOperationType.Index;

    public string? Id { get; set; }

    public DocumentData? Document { get; set; }
}
