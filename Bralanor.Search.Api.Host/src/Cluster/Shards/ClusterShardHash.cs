using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>
/// Вычисляет стабильный shard для document identifier.
/// </summary>
public static class ClusterShardHash
{
    /// <summary>
    /// Возвращает shard для document identifier.
    /// </summary>
    public static int GetShard(string externalId, int shardCount)
    {
        ArgumentNullException.ThrowIfNull(externalId);

        // With zero, one or a negative count every id maps to shard 0, which also avoids dividing
        // by zero.
        if (shardCount <= 1)
        {
            return 0;
        }

        // MD5 gives a hash that stays the same across processes, unlike string.GetHashCode; the
        // first 4 bytes read little-endian pick the shard, so routing matches on every node.
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(externalId));
        uint number = BinaryPrimitives.ReadUInt32LittleEndian(hash);

        return (int)(number % (uint)shardCount);
    }
}
