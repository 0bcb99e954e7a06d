/*
 * Splits a segment's documents into blocks of 4096 local ids and records each block's minimum and
 * maximum published and timestamp values, reading each document once from the source.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class DocRange
{
	public const int Size = 4096;

	public int Start;
	public int End;
	public long MinPublished = long.MaxValue;
	public long MaxPublished = long.MinValue;
	public long MinTimestamp = long.MaxValue;
	public long MaxTimestamp = long.MinValue;

	public static List<DocRange> Compute(ISegmentSource source)
	{
		var count = source.DocCount;
		var ranges = new List<DocRange>((count + Size - 1) / Size);
		// 10000 documents give [0,4096), [4096,8192) and [8192,10000); zero documents give an
		// empty list.
		for (var from = 0; from < count; from += Size)
		{
			var range = new DocRange { Start = from, End = Math.Min(count, from + Size) };
			for (var i = range.Start; i < range.End; i++)
			{
				var published = source.GetPublished(i);
				var timestamp = source.GetTimestamp(i);
				if (published < range.MinPublished)
					range.MinPublished = published;
				if (published > range.MaxPublished)
					range.MaxPublished = published;
				if (timestamp < range.MinTimestamp)
					range.MinTimestamp = timestamp;
				if (timestamp > range.MaxTimestamp)
					range.MaxTimestamp = timestamp;
			}
			ranges.Add(range);
		}
		return ranges;
	}
}
