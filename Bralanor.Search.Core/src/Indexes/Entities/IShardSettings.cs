/*
 * Describes a shard layout with a name, a folder, an optional start and end interval, and a
 * ShardSize whose values equal the counts, so (int)ShardSize.Sixteen is 16.
 */
namespace Bralanor.Search.Core.Indexes.Entities
{
    public interface IShardSettings
    {
        string Name { get; }
        string FolderName { get; }
        ShardSize ShardCount { get; }
        bool HasInterval { get; }
        int Start { get; set; }
        int End { get; set; }
    }

    public enum ShardSize
    {
        One=1,
        Sixteen=16,
    }
}
