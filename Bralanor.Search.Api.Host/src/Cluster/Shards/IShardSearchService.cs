/*
 * Runs a shard search or an id lookup synchronously, returning a string.
 */
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

public interface IShardSearchService
{
    string Search(ShardSearchRequest request);

    string Get(ShardGetRequest request);
}
