using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Initial shard allocation for a newly created index: spreads the copies over the data nodes
/// balancing the load, with the primary and its replicas on different nodes. Indexes without enough
/// alive nodes stay Yellow and fill up automatically when a node joins the cluster.
/// </summary>
public static class ClusterAllocator
{
    /// <summary>
    /// Builds the shard routing of a new index. Some copies can come back without a node —
    /// the node is taken by the later allocation round, when the index is visible in the cluster state.
    /// </summary>
    public static List<ShardRouting> Allocate(ClusterState state, IReadOnlyCollection<string> dataNodes, int shardCount, int replicas)
    {
        // Load counts every copy already placed on these nodes, in any state, so a new index fills
        // the emptiest nodes first; nodes outside dataNodes are ignored.
        var load = GetLoad(state, dataNodes);
        var result = new List<ShardRouting>(shardCount);

        for (var shard = 0; shard < shardCount; shard++)
        {
            var routing = new ShardRouting
            {
                Shard = shard,
                PrimaryTerm = 1,
                Copies = new List<ShardCopy>()
            };

            // The loop runs replicas + 1 times: copy 0 is the primary, the rest are replicas, all
            // unassigned until Assign picks nodes.
            for (var copy = 0; copy <= replicas; copy++)
            {
                routing.Copies.Add(new ShardCopy
                {
                    IsPrimary = copy == 0,
                    State = ShardCopyState.Unassigned
                });
            }

            // Assign updates the shared load map, so later shards of the same index see the copies
            // already placed. With 3 empty nodes and 3 shards of 1 replica, each node ends with 2
            // copies.
            Assign(routing, load);
            result.Add(routing);
        }

        return result;
    }

    /// <summary>
    /// Fills the unassigned copies of an existing index — when a node joins the cluster.
    /// </summary>
    public static bool AssignUnassigned(ClusterState state, ClusterIndexInfo index, IReadOnlyCollection<string> dataNodes)
    {
        var load = GetLoad(state, dataNodes);
        var changed = false;

        foreach (var routing in index.Shards ?? new List<ShardRouting>())
        {
            // Every shard is tried even after one changes; a copy that found no node stays
            // unassigned.
            changed |= Assign(routing, load);
        }

        return changed;
    }

    /// <summary>
    /// What happens to a shard when nodes go away: promote an in-sync copy in place of a dead primary
    /// and unassign the replicas that were on dead nodes.
    /// </summary>
    public static bool HandleDeadNodes(ClusterIndexInfo index, IReadOnlyCollection<string> aliveNodes)
    {
        var alive = new HashSet<string>(aliveNodes, StringComparer.OrdinalIgnoreCase);
        var changed = false;

        foreach (var routing in index.Shards ?? new List<ShardRouting>())
        {
            var primary = routing.Copies.FirstOrDefault(x => x.IsPrimary);

            // Only a dead primary that still has a node is handled; a primary with no node is left
            // alone.
            if (primary?.NodeName != null && !alive.Contains(primary.NodeName))
            {
                // the primary is unavailable the in-sync copy is waiting for the promotion
                var candidate = routing.Copies.FirstOrDefault(x => !x.IsPrimary
                                                                   && ClusterRouting.IsInSync(x)
                                                                   && alive.Contains(x.NodeName));

                if (candidate != null)
                {
                    // The old primary is demoted but keeps its dead node name, so the replica loop
                    // below unassigns it.
                    primary.IsPrimary = false;
                    candidate.IsPrimary = true;
                    // The term is raised so the new primary's writes can be told apart from the
                    // old primary's.
                    routing.PrimaryTerm++;
                    // Keeps the primary first in the list.
                    routing.Copies = routing.Copies.OrderByDescending(x => x.IsPrimary).ToList();
                    changed = true;
                }
            }

            foreach (var copy in routing.Copies)
            {
                if (!copy.IsPrimary && copy.NodeName != null && !alive.Contains(copy.NodeName))
                {
                    // a replica on a dead node waits for a new allocation
                    copy.NodeName = null;
                    copy.State = ShardCopyState.Unassigned;
                    changed = true;
                }
            }
        }

        return changed;
    }


    /// <summary>
    /// Whether some copies are still unassigned — they can be assigned later, when a new node joins the cluster.
    /// </summary>
    public static bool HasUnassigned(ClusterIndexInfo index)
    {
        return index.Shards != null && index.Shards.Any(s => s.Copies != null
                                                              && s.Copies.Any(c => c.State == ShardCopyState.Unassigned));
    }

    /// <summary>
    /// A copy is never placed on a node that already holds a copy of the same shard.
    /// </summary>
    private static bool Assign(ShardRouting routing, Dictionary<string, int> load)
    {
        var changed = false;
        // the primary is assigned first
        foreach (var copy in routing.Copies.OrderByDescending(x => x.IsPrimary))
        {
            if (copy.State != ShardCopyState.Unassigned)
            {
                continue;
            }

            // The least-loaded free node wins, and ties go to the name in case-insensitive order,
            // so the choice is repeatable. Example: loads a=2, b=1, c=1 with b already holding the
            // shard gives c.
            var node = load.Where(x => !routing.Copies.Any(c => string.Equals(c.NodeName, x.Key, StringComparison.OrdinalIgnoreCase)))
                           .OrderBy(x => x.Value)
                           .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                           .Select(x => x.Key)
                           .FirstOrDefault();

            if (node == null)
            {
                // When no free node is left for this copy, none is left for the later copies
                // either, so the rest stay unassigned.
                break;
            }

            copy.NodeName = node;
            copy.State = ShardCopyState.Initializing;
            // The count rises at once so the next copy of this shard, or the next shard, sees the
            // new load.
            load[node]++;
            changed = true;
        }

        return changed;
    }

    private static Dictionary<string, int> GetLoad(ClusterState state, IReadOnlyCollection<string> dataNodes)
    {
        var load = dataNodes.ToDictionary(x => x, _ => 0, StringComparer.OrdinalIgnoreCase);

        var copies = state.Indexes.Values.SelectMany(x => x.Shards ?? new List<ShardRouting>())
                          .SelectMany(x => x.Copies ?? new List<ShardCopy>());

        foreach (var copy in copies)
        {
            if (copy.NodeName != null && load.ContainsKey(copy.NodeName))
            {
                load[copy.NodeName]++;
            }
        }

        return load;
    }
}
