using System.Threading;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards
{
    /// <summary>
    /// One shard copy that lives on this node: the node registry engine, the oplog and the shard state.
    /// </summary>
    public sealed class LocalShard
    {
        /// <summary>
        /// Kept as int because Interlocked.CompareExchange has no bool overload.
        /// </summary>
        private int _recovering;  // interlocked; 0 — recovery is not running, 1 — it is running
        private volatile bool _isFailed;

        public LocalShard(string indexName, int shard, string folder, ShardOpLog opLog)
        {
            IndexName  = indexName;
            Shard      = shard;
            Folder     = folder;
            OpLog      = opLog;
            EngineName = GetEngineName(indexName, shard);
        }

        public string IndexName { get; }

        public int Shard { get; }

        /// <summary>
        /// The folder with the data of this shard copy.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// The name of the node registry engine for this shard.
        /// </summary>
        public string EngineName { get; }

        /// <summary>
        /// The write lock of the copy. One write at a time.
        /// </summary>
        public SemaphoreSlim Lock { get; } = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The oplog and both checkpoints.
        /// </summary>
        public ShardOpLog OpLog { get; }

        /// <summary>
        /// The engine is marked as failed; the shard rejects operations before the master drops the copy from the state.
        /// </summary>
        public bool IsFailed
        {
            get => _isFailed;
            set => _isFailed = value;
        }

        /// <summary>
        /// Allows the recovery. False means that the recovery is already running.
        /// </summary>
        public bool TryBeginRecovery()
        {
            // Only the caller that switches 0 to 1 gets true; every caller that gets true must
            // call EndRecovery, or later recoveries of this copy are blocked.
            return Interlocked.CompareExchange(ref _recovering, 1, 0) == 0;
        }

        public void EndRecovery()
        {
            Volatile.Write(ref _recovering, 0);
        }

        /// <summary>
        /// For example, index "books" and shard 3 give the engine name "books__s3".
        /// </summary>
        public static string GetEngineName(string indexName, int shard)
        {
            return $"{indexName}__s{shard}";
        }
    }
}
