/*
 * A plain data holder for one search service host: its address, its cluster, its master and active
 * flags (both false by default) and its shard names.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Services
{
    public sealed class SearchServiceHost
    {
        public string Host { get; set; }
        public string Cluster { get; set; }
        public bool IsMaster { get; set; } = false;
        public bool IsActive { get; set; } = false;
        public List<string> Shards { get; set; }
    }
}
