namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// One search hit inside a segment. Source indexes the list of segments, and LocalId is the id
    /// within that segment.
    /// </summary>
    internal struct SegmentHit
    {
        /// <summary>
        /// Source position sources.
        /// </summary>
        public int Source;
        public int LocalId;
        /// <summary>
        /// Global sequence number used to order hits from different segments.
        /// </summary>
        public long Sequence;
        public double Score;

        /// <summary>
        /// Заполняется только при SortMode.Published или SortMode.Timestamp (для merge без GetPublished/GetTimestamp).
        /// </summary>
        public long Ticks;
    }
}
