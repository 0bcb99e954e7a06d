/*
 * Wraps a core search request with the index name and shard number it targets.
 */
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class ShardSearchRequest
{
    public string? IndexName { get; set; }

    public int Shard { get; set; }

    public SearchDocumentRequest? Request { get; set; }
}
