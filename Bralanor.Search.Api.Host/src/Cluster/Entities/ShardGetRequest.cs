/*
 * Asks one shard of a named index for documents by ids, with field names; either list may be null.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class ShardGetRequest
{
    public string? IndexName { get; set; }

    public int Shard { get; set; }

    public List<string>? Ids { get; set; }

    public List<string>? Fields { get; set; }
}
