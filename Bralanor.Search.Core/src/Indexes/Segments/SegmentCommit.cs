namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>JSON shape of the commit file: the fields and the set of live segments.</summary>
public sealed class SegmentCommit
{
    public long Generation { get; set; }
    public long NextSegmentId { get; set; }
    public List<SegmentFieldInfo> Fields { get; set; } = new();
    public List<CommitSegment> Segments { get; set; } = new();

    /// <summary>
    /// Log position at which replay starts on recovery.
    /// </summary>
    public long WalStart { get; set; }
}
