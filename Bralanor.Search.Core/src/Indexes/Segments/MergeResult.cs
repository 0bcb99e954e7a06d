namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>Output of <see cref="IndexMerger.Merge"/>.</summary>
internal sealed class MergeResult
{
    /// <summary>
    /// Per-input maps from an old document id to its id in the merged segment.
    /// </summary>
    public SegmentMeta Meta = null!;

    /// <summary>
    /// For each input (indexed in the same order as the inputs), maps old document id to the
    /// id in the merged segment.
    /// </summary>
    public int[][] DocMaps = null!;
}
