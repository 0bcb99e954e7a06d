/*
 * Gives local shard objects by index name and shard number, appends operations to a shard and
 * applies them, and runs an asynchronous sync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

public interface IClusterShardManager
{
    LocalShard Get(string indexName, int shard);

    void AppendAndApply(LocalShard shard, IReadOnlyList<ShardOperation> operations);

    Task SyncAsync(CancellationToken cancellationToken);
}
