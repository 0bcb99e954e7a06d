namespace Bralanor.Search.Core.Indexes.Segments
{
	/// <summary>
	/// Shard count and routing policy of a sharded index.
	/// </summary>
	internal sealed class SegmentShardInfo
	{
		public const string FileName = "Segment.sinfo";

		public const int CurrentVersion = 1;

		/// <summary>
		/// Compared against CurrentVersion when the shard info file is read.
		/// </summary>
		public int Version;

		public int ShardCount;

		public string Routing;
	}
}
