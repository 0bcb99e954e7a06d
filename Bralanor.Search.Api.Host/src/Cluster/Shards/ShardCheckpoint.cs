namespace Bralanor.Search.Api.Host.Cluster.Shards
{
    /// <summary>
    /// The checkpoints of the shard copy.
    /// </summary>
    public sealed class ShardCheckpoint
    {
        /// <summary>
        /// The seq_no of the last operation that the copy applied.
        /// </summary>
        public long LocalCheckpoint { get; set; }

        /// <summary>
        /// The global checkpoint: all operations up to this one were applied by every copy of the in-sync copies.
        /// </summary>
        public long GlobalCheckpoint { get; set; }

        /// <summary>
        /// The primary term in which these operations were made.
        /// </summary>
        public long PrimaryTerm { get; set; }
    }
}
