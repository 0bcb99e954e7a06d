using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Cluster rebalancing: one shard copy is moved from the busiest node to the least loaded one.
/// Moves are slow so there is no thrashing under normal writing.
/// </summary>
public static class ClusterBalancer
{
    /// <summary>
    /// Which shard copy to move this round, or null when the cluster is balanced enough.
    /// </summary>
    public static ShardMove? PlanMove(ClusterState state, IReadOnlyCollection<string> dataNodes, int threshold, int maxRelocations)
    {
        var copies = state.Indexes.Values
                          .SelectMany(x => x.Shards ?? new List<ShardRouting>(), (index, shard) => (Index: index.Name, Shard: shard))
                          .SelectMany(x => x.Shard.Copies.Select(c => (x.Index, x.Shard, Copy: c)))
                          .ToList();

        // Relocations in progress are counted by their target copies, and the cap on concurrent
        // moves is checked against that count.
        var relocating = copies.Count(x => x.Copy.RelocatingFrom != null);
        // Any copy still recovering outside a relocation stops balancing, so a move does not
        // compete with a recovery.
        var initializing = copies.Any(x => x.Copy.RelocatingFrom == null && !ClusterRouting.IsInSync(x.Copy));

        if (relocating >= maxRelocations || initializing || dataNodes.Count < 2)
        {
            return null;
        }

        var load = dataNodes.ToDictionary(x => x, _ => 0, StringComparer.OrdinalIgnoreCase);
        foreach (var item in copies)
        {
            if (item.Copy.NodeName != null && load.ContainsKey(item.Copy.NodeName))
            {
                load[item.Copy.NodeName]++;
            }
        }

        // Ties in load go to the first node name in both picks, so repeated rounds plan the same
        // move.
        var from = load.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).First();
        var to = load.OrderBy(x => x.Value).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).First();

        // The move happens only when the gap is larger than threshold. With loads 7 and 4 and a
        // threshold of 2, a copy moves; with a threshold of 3, nothing moves.
        if (from.Value - to.Value <= threshold)
        {
            return null;
        }

        var candidate = copies.Where(x => ClusterRouting.IsSameNode(x.Copy.NodeName, from.Key)
                                          && x.Copy.State == ShardCopyState.Started
                                          && ClusterRouting.FindCopy(x.Shard, to.Key) == null
                                          && !IsRelocating(x.Shard))

                              // a replica goes first the primary movement goes through the relocation without a promotion
                              .OrderBy(x => x.Copy.IsPrimary)
                              .ThenBy(x => x.Index, StringComparer.Ordinal)
                              .ThenBy(x => x.Shard.Shard)
                              .FirstOrDefault();

        // A default tuple comes back when nothing matches, so a null Copy means there is no
        // candidate.
        if (candidate.Copy == null)
        {
            return null;
        }

        return new ShardMove
        {
            IndexName = candidate.Index,
            Shard = candidate.Shard.Shard,
            From = from.Key,
            To = to.Key
        };
    }

    /// <summary>
    /// Is the move possible. Null — valid, a message when there is a reason why not.
    /// </summary>
    public static string? Validate(ClusterState state, ShardMove move, IReadOnlyCollection<string> dataNodes)
    {
        var routing = ClusterRouting.FindShard(state, move.IndexName, move.Shard);
        if (routing == null)
        {
            return $"Shard {move.IndexName}/{move.Shard} does not exist";
        }

        // The target is checked for membership only; the source node is checked through its copy
        // below.
        if (!dataNodes.Contains(move.To, StringComparer.OrdinalIgnoreCase))
        {
            return $"Node '{move.To}' is not an alive data node";
        }

        if (ClusterRouting.FindCopy(routing, move.To) != null)
        {
            return $"Node '{move.To}' already has a copy of the shard";
        }

        if (IsRelocating(routing))
        {
            return "The shard is already moving";
        }

        var source = ClusterRouting.FindCopy(routing, move.From);
        if (source == null || source.State != ShardCopyState.Started)
        {
            return $"Node '{move.From}' has no in-sync copy of the shard";
        }

        return null;
    }

    /// <summary>
    /// The relocation start — the source copy is taken off the write path, the target starts to recover.
    /// </summary>
    public static void StartMove(ClusterIndexInfo index, ShardMove move)
    {
        var routing = index.Shards.First(x => x.Shard == move.Shard);
        var source = ClusterRouting.FindCopy(routing, move.From)!;
        // The source keeps its node while the target recovers; it leaves only in CompleteMoves.
        source.State = ShardCopyState.Relocating;

        routing.Copies.Add(new ShardCopy
        {
            NodeName = move.To,
            IsPrimary = false,
            State = ShardCopyState.Initializing,
            RelocatingFrom = move.From
        });
    }

    /// <summary>
    /// The target copy is recovered — the source is removed and the target becomes a normal copy.
    /// </summary>
    public static bool CompleteMoves(ClusterIndexInfo index)
    {
        var changed = false;
        foreach (var routing in index.Shards ?? new List<ShardRouting>())
        {
            // Only one finished relocation per shard is handled in each call.
            var target = routing.Copies.FirstOrDefault(x => x.RelocatingFrom != null && x.State == ShardCopyState.Started);
            if (target == null)
            {
                continue;
            }

            var source = ClusterRouting.FindCopy(routing, target.RelocatingFrom);

            // when the source is already gone and the shard has more copies than the index needs,
            // an unassigned replica goes away, otherwise there would be one copy too many
            var spare = source == null && routing.Copies.Count <= index.Replicas + 1
                ? null
                : (source ?? routing.Copies.FirstOrDefault(x => !x.IsPrimary && x.NodeName == null));

            // The role passes only when the removed copy is the source primary.
            if (spare?.IsPrimary == true)
            {
                // the movement of the primary copy goes through the relocation without a promotion
                target.IsPrimary = true;
                routing.PrimaryTerm++;
            }

            if (spare != null)
            {
                routing.Copies.Remove(spare);
            }

            target.RelocatingFrom = null;
            // After the primary role moves, the primary is put back at the head of the list.
            routing.Copies = routing.Copies.OrderByDescending(x => x.IsPrimary).ToList();
            changed = true;
        }

        return changed;
    }

    private static bool IsRelocating(ShardRouting routing)
    {
        return routing.Copies.Any(x => x.RelocatingFrom != null || x.State == ShardCopyState.Relocating);
    }
}
