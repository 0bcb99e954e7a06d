using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Indexes.Segments
{
	public sealed class SegmentIndexSettings
	{
		public ILocalLogger Logger { get; set; }

		public bool BuildTermSnapshot { get; set; }

		/// <summary>
		/// Fields whose positions are stored, "*" for all of them.
		/// </summary>
		public List<string> PositionFields { get; set; } = new List<string>();

		/// <summary>
		/// The write buffer is flushed into an immutable segment at this many
		/// documents ...
		/// </summary>
		public int FlushDocumentCount { get; set; } = 20000;

		/// <summary>
		/// ... or this many tokens (whichever is first).
		/// </summary>
		public long FlushTokenCount { get; set; } = 5000000;

		public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(30);

		public bool SyncWrites { get; set; } = true;

		public bool MergeEnabled { get; set; } = true;

		/// <summary>
		/// Maximum number of segments combined by one merge.
		/// </summary>
		public int MergeFactor { get; set; } = 10;

		/// <summary>
		/// Segments at or above this live count are never merge candidates, and a merge stops
		/// before its sum would exceed it.
		/// </summary>
		public int MaxMergedDocuments { get; set; } = 5000000;

		public double Bm25K1 { get; set; } = 1.2;

		public double Bm25B { get; set; } = 0.75;
	}
}
