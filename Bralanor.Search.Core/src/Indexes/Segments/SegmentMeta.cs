/*
 * Per-segment statistics and field list, stored as JSON. ReadMeta rejects any Version other than
 * SegmentFormat.Version. Merge sets the date extremes of an empty segment to zero.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments
{
	public sealed class SegmentMeta
	{
		public int Version { get; set; }

		public long SegmentId { get; set; }

		public int DocCount { get; set; }

		public long TermCount { get; set; }

		public long TotalLength { get; set; }

		public long MinPublished { get; set; }

		public long MaxPublished { get; set; }

		public long MinTimestamp { get; set; }

		public long MaxTimestamp { get; set; }

		public List<SegmentFieldInfo> Fields { get; set; } = new List<SegmentFieldInfo>();
	}
}
