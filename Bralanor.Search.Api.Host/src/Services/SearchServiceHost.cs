/*
 * Holds one search node's address, cluster name, master and active flags, and its shard names.
 */
namespace Bralanor.Search.Api.Host.Services;

using System.Collections.Generic;

public sealed class SearchServiceHost
{
    public string Host { get; set; }
    public string Cluster { get; set; }
    public bool IsMaster { get; set; }
    public bool IsActive { get; set; }
    public List<string> Shards { get; set; }
}
