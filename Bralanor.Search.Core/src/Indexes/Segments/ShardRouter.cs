namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Routes an external id to a shard: 64-bit FNV-1a over the UTF-16 code units, mixed by the
/// murmur3 fmix64 finalizer, modulo the shard count ("fnv1a64-utf16-fmix64" in Segment.sinfo).
/// </summary>
internal static class ShardRouter
{
	public static int GetShard(string externalId, int shardCount)
	{
		if (shardCount <= 1)
			return 0;
		var hash = 14695981039346656037UL;
		foreach (var c in externalId)
		{
			hash ^= c;
			hash *= 1099511628211UL;
		}
		hash ^= hash >> 33;
		hash *= 0xFF51AFD7ED558CCDUL;
		hash ^= hash >> 33;
		hash *= 0xC4CEB9FE1A85EC53UL;
		hash ^= hash >> 33;
		return (int)(hash % (ulong)shardCount);
	}
}
