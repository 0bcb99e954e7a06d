/*
 * Pairs a segment id with a deletes generation number.
 */
namespace Bralanor.Search.Core.Indexes.Segments;

public sealed class CommitSegment
{
	public long SegmentId { get; set; }
	public long DeletesGeneration { get; set; }
}
