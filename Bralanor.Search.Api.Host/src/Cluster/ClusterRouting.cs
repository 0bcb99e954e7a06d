/*
 * Provides static lookups over a cluster state: a shard's routing, its primary, its copy on a
 * given node, whether a copy is in sync, and a node's address. Each lookup returns null or false
 * when a part it needs is missing, instead of throwing.
 */
using System.Linq;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster
{
    public static class ClusterRouting
    {
        public static ShardRouting FindShard(ClusterState state, string indexName, int shard)
        {
            if (indexName == null || !state.Indexes.TryGetValue(indexName, out var index))
                return null;

            return index.Shards?.FirstOrDefault(x => x.Shard == shard);
        }

        public static ShardCopy FindPrimary(ShardRouting routing)
        {
            return routing?.Copies?.FirstOrDefault(x => x.IsPrimary);
        }

        public static ShardCopy FindCopy(ShardRouting routing, string nodeName)
        {
            return routing?.Copies?.FirstOrDefault(x => IsSameNode(x.NodeName, nodeName));
        }

        public static bool IsInSync(ShardCopy copy)
        {
            // A copy counts as in sync only when it has a node and is Started or Relocating. Any
            // other state gives false.
            return copy?.NodeName != null &&
                   (copy.State == ShardCopyState.Started || copy.State == ShardCopyState.Relocating);
        }

        public static string ResolveAddress(IClusterMembership membership, ClusterState state, string nodeName)
        {
            if (string.IsNullOrEmpty(nodeName))
                return null;

            // The membership entry wins, and the address recorded in the cluster state is the
            // fallback for names membership does not know.
            var address = membership.Find(nodeName)?.Node.Address;
            if (address != null)
                return address;

            return state.Nodes.Values.FirstOrDefault(x => IsSameNode(x.NodeName, nodeName))?.Address;
        }

        public static bool IsSameNode(string left, string right)
        {
            // Names are compared without case, and a null name never matches anything, not even
            // another null.
            return left != null && string.Equals(left, right, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
