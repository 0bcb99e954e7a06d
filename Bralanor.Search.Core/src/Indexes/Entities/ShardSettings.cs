/*
 * Locates a shard set by folder and name and records its shard count, defaulting to ShardSize.One;
 * HasInterval is always false, with Start and End left for callers to set.
 */
using System.IO;

namespace Bralanor.Search.Core.Indexes.Entities;

public sealed class ShardSettings : IShardSettings
{
    public ShardSettings(string folderName, string name, ShardSize? shardCount = null)
    {
        FolderName = folderName;
        Name = name;
        ShardCount = shardCount ?? ShardSize.One;
        HasInterval = false;
    }

    /// <summary>
    /// For a root path Parent is null, so FolderName is null.
    /// </summary>
    public ShardSettings(string fullName, ShardSize? shardCount = null)
    {
        var dirInfo = new DirectoryInfo(fullName);
        FolderName = dirInfo.Parent?.FullName;
        Name = dirInfo.Name;
        ShardCount = shardCount ?? ShardSize.One;
        HasInterval = false;
    }

    public string Name { get; }
    public string FolderName { get; }
    public ShardSize ShardCount { get; }
    public bool HasInterval { get; }
    public int Start { get; set; }
    public int End { get; set; }
}
