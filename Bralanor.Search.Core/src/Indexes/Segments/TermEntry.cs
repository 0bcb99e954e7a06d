namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Dictionary entry of one term in a segment: how many documents hold it and where its postings
/// start in the .doc and .pos files.
/// </summary>
internal readonly struct TermEntry
{
	public readonly long TermId;
	public readonly int DocumentFrequency;
	public readonly long DocStart;
	public readonly long PositionStart;

	public TermEntry(long termId, int documentFrequency, long docStart, long positionStart)
	{
		TermId = termId;
		DocumentFrequency = documentFrequency;
		DocStart = docStart;
		PositionStart = positionStart;
	}
}
