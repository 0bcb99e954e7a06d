namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Перемещение shard-копии между узлами.
/// </summary>
public sealed class ShardMove
{
    /// <summary>
    /// Имя distributed index.
    /// </summary>
    public string IndexName { get; set; }

    /// <summary>
    /// Номер shard-я.
    /// </summary>
    public int Shard { get; set; }

    /// <summary>
    /// Имя узла-источника.
    /// </summary>
    public string From { get; set; }

    /// <summary>
    /// Имя узла-назначения.
    /// </summary>
    public string To { get; set; }
}
