/*
 * Turns cluster requests such as index create and delete, voter changes, shard reports and shard
 * moves into ClusterCommand objects, and sends each one through ExecuteAsync. On the leader,
 * Prepare checks the command against the local state-machine snapshot, may rewrite it, and
 * proposes it to the Raft log. On a follower, the command is posted to the leader's internal
 * propose endpoint, and a successful reply is held until this node has applied the returned log
 * index. ReconcileAsync is the leader's own periodic path: it registers changed nodes, repairs
 * shard routing index by index, then proposes at most one rebalance move.
 */
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Лидерозависимая проекция состояния кластера над Raft-снимками. Мутация проходит через весь путь
/// Raft: принимающий узел проксирует команду лидеру, лидер реплицирует её большинству и только после
/// этого читатели видят новое состояние.
/// </summary>
public sealed class ClusterStateService : IClusterStateService
{
    /// <summary>
    /// Upper bound enforced by ValidateIndexName, which also rejects names that cannot serve as a
    /// folder name.
    /// </summary>
    private const int MaxIndexNameLength = 200;

    private readonly IRaftNode _raftNode;
    private readonly ClusterSettings _settings;
    private readonly IClusterStateMachine _stateMachine;
    private readonly IClusterMembership _membership;
    private readonly IClusterTransport _transport;
    private readonly ILocalLogger _logger;

    public ClusterStateService(IRaftNode raftNode, ClusterDependencies dependencies)
    {
        ArgumentNullException.ThrowIfNull(dependencies);

        _raftNode = raftNode;
        _settings = dependencies.Settings;
        _stateMachine = dependencies.StateMachine;
        _membership = dependencies.Membership;
        _transport = dependencies.Transport;
        _logger = dependencies.Logger;
    }

    public ClusterState State => _stateMachine.State;

    public Task<ClusterCommandResult> CreateIndexAsync(CreateClusterIndexRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A missing ShardCount becomes 0 and a missing Replicas becomes -1, which
        // PrepareCreateIndex reads as "use the configured default". For example, ShardCount null
        // with Replicas 0 yields the default shard count and zero replicas. The name is trimmed
        // here, so " logs " is validated on the leader as "logs".
        var command = new ClusterCommand
        {
            Type = ClusterCommandType.CreateIndex,
            Index = new ClusterIndexInfo
            {
                Name = request.Name?.Trim(),
                ShardCount = request.ShardCount ?? 0,
                Replicas = request.Replicas ?? -1
            }
        };

        return ExecuteAsync(command, cancellationToken);
    }

    public Task<ClusterCommandResult> DeleteIndexAsync(string name, CancellationToken cancellationToken)
    {
        // Whether the index exists is checked only by Prepare on the leader, so a follower
        // forwards any name unchanged.
        var command = new ClusterCommand { Type = ClusterCommandType.DeleteIndex, IndexName = name };
        return ExecuteAsync(command, cancellationToken);
    }

    public Task<ClusterCommandResult> AddVoterAsync(string nodeName, CancellationToken cancellationToken)
    {
        var command = new ClusterCommand { Type = ClusterCommandType.AddVoter, NodeName = nodeName };
        return ExecuteAsync(command, cancellationToken);
    }

    public Task<ClusterCommandResult> RemoveVoterAsync(string nodeName, CancellationToken cancellationToken)
    {
        var command = new ClusterCommand { Type = ClusterCommandType.RemoveVoter, NodeName = nodeName };
        return ExecuteAsync(command, cancellationToken);
    }

    public Task<ClusterCommandResult> ShardStartedAsync(string indexName, int shard, string nodeName, CancellationToken cancellationToken)
    {
        var command = new ClusterCommand
        {
            Type = ClusterCommandType.ShardStarted,
            IndexName = indexName,
            Shard = shard,
            NodeName = nodeName
        };

        return ExecuteAsync(command, cancellationToken);
    }

    public Task<ClusterCommandResult> ShardFailedAsync(string indexName, int shard, string nodeName, long primaryTerm, CancellationToken cancellationToken)
    {
        var command = new ClusterCommand
        {
            Type = ClusterCommandType.ShardFailed,
            IndexName = indexName,
            Shard = shard,
            NodeName = nodeName,
            PrimaryTerm = primaryTerm
        };

        return ExecuteAsync(command, cancellationToken);
    }

    public Task<ClusterCommandResult> MoveShardAsync(ShardMove move, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(move);

        // From travels as NodeName and To as TargetNodeName, and PrepareMoveShard rebuilds the
        // ShardMove from these fields on the leader.
        var command = new ClusterCommand
        {
            Type = ClusterCommandType.MoveShard,
            IndexName = move.IndexName,
            Shard = move.Shard,
            NodeName = move.From,
            TargetNodeName = move.To
        };

        return ExecuteAsync(command, cancellationToken);
    }

    /// <summary>
    /// Применяет команду на лидере: проверяет её и предлагает в журнал Raft.
    /// Сюда приходят и команды, которые принимающий узел переслал лидеру.
    /// </summary>
    public async Task<ClusterCommandResult> ExecuteOnLeaderAsync(ClusterCommand command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The role is checked again because a forwarded command can arrive after this node has
        // lost leadership. This failure is flagged true, while validation errors below are flagged
        // false.
        if(_raftNode.Role != RaftRole.Leader)
        {
            return ClusterCommandResult.Fail("This node is not the cluster leader", true);
        }

        // Prepare may return a different command from the one received: CreateIndex gains an
        // allocated layout, AddVoter and RemoveVoter become SetVoters, and MoveShard becomes
        // UpdateShards.
        var prepared = Prepare(command, out var error);
        if(prepared is null)
        {
            return ClusterCommandResult.Fail(error, false);
        }

        // The proposal result is returned as is, and a forwarding follower uses its Index to wait
        // for local apply.
        return await _raftNode.ProposeAsync(prepared, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Автономные мутации лидера: регистрация узлов, пополнение раскладки шардов при изменении членства
    /// и ребалансировка. Пишет через тот же ProposeAsync, что и все прочие изменения.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        // Reconciliation is skipped while entries are uncommitted, so commands are not built from
        // a state that pending entries are about to change.
        if(_raftNode.Role != RaftRole.Leader || _raftNode.HasUncommittedEntries)
        {
            return;
        }

        var state = _stateMachine.State;

        // A node is proposed for registration when it is absent from the state or when its NodeId,
        // Address or Roles differ from the stored record.
        foreach(var node in GetAliveNodes())
        {
            if(!state.Nodes.TryGetValue(node.NodeName, out var registered) || !SameNode(registered, node))
            {
                var command = new ClusterCommand { Type = ClusterCommandType.RegisterNode, Node = node };
                // Registrations are proposed and awaited one at a time, and a failed result is
                // only logged.
                await ProposeLoggedAsync(command, cancellationToken).ConfigureAwait(false);
            }
        }

        // The data-node set is taken after the registrations, so it reflects current membership
        // rather than the state's node table.
        var dataNodes = GetAliveDataNodes();

        await UpdateRoutingAsync(dataNodes, cancellationToken).ConfigureAwait(false);

        // HasUncommittedEntries is rechecked because routing repair may have just proposed
        // entries; in that case rebalancing waits for a later pass.
        if(_settings.RebalanceEnabled && !_raftNode.HasUncommittedEntries)
        {
            await RebalanceAsync(dataNodes, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Снимает копии с мёртвых узлов и подставляет их на живые. Раскладка одного индекса пишется одной
    /// командой.
    /// </summary>
    private async Task UpdateRoutingAsync(HashSet<string> dataNodes, CancellationToken cancellationToken)
    {
        var state = _stateMachine.State;

        // ToList takes a snapshot of the indexes, because the state object is re-read after every
        // proposal inside the loop.
        foreach(var current in state.Indexes.Values.ToList())
        {
            // The helpers mutate a clone, and the clone is proposed only when at least one of the
            // three steps changed it.
            var index = ClusterStateMachine.Clone(current);

            var detached = ClusterAllocator.HandleDeadNodes(index, dataNodes);
            // Short-circuiting means AssignUnassigned runs only when HasUnassigned is true. It
            // receives the whole state so placement can account for other indexes.
            var assigned = ClusterAllocator.HasUnassigned(index) && ClusterAllocator.AssignUnassigned(state, index, dataNodes);
            var completed = ClusterBalancer.CompleteMoves(index);

            if(!detached && !assigned && !completed)
            {
                continue;
            }

            if(detached)
            {
                _logger.Warn($"Cluster index {current.Name}: copies on dead nodes are replaced");
            }
            if(completed)
            {
                _logger.Info($"Cluster index {current.Name}: shard relocation completed");
            }

            var command = new ClusterCommand { Type = ClusterCommandType.UpdateShards, Index = index };
            await ProposeLoggedAsync(command, cancellationToken).ConfigureAwait(false);

            // The state is re-read so the next index is allocated against the state as it stands
            // after this proposal.
            state = _stateMachine.State;
        }
    }

    /// <summary>Одна операция ребалансировки за такт: одно перемещение не комбинируется с другими.</summary>
    private async Task RebalanceAsync(HashSet<string> dataNodes, CancellationToken cancellationToken)
    {
        var state = _stateMachine.State;
        // Returns null when no move is needed or when the relocation limit leaves no room.
        var move = ClusterBalancer.PlanMove(state, dataNodes, _settings.RebalanceThreshold, _settings.MaxConcurrentRelocations);
        if(move is null)
        {
            return;
        }

        _logger.Info($"Cluster rebalance: shard {move.IndexName}/{move.Shard} moves from {move.From} to {move.To}");

        // The move is not carried out here. The index layout with the shard marked as moving is
        // proposed, and a later UpdateRoutingAsync pass finalises it through CompleteMoves.
        var command = new ClusterCommand { Type = ClusterCommandType.UpdateShards, Index = StartMove(state, move) };
        await ProposeLoggedAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Раскладка индекса, в которой шард отмечен перемещением.</summary>
    private static ClusterIndexInfo StartMove(ClusterState state, ShardMove move)
    {
        // StartMove marks a clone, so the applied state changes only when the proposed
        // UpdateShards entry is applied.
        var index = ClusterStateMachine.Clone(state.Indexes[move.IndexName]);
        ClusterBalancer.StartMove(index, move);
        return index;
    }

    /// <summary>Контур мутации: выполнение на локальном лидере или пересылка команды лидеру.</summary>
    private async Task<ClusterCommandResult> ExecuteAsync(ClusterCommand command, CancellationToken cancellationToken)
    {
        // The disabled check comes before the role check, so with cluster mode off nothing reaches
        // Raft or the network.
        if(!_settings.Enabled)
        {
            return ClusterCommandResult.Fail("Cluster mode is disabled", false);
        }

        if(_raftNode.Role == RaftRole.Leader)
        {
            return await ExecuteOnLeaderAsync(command, cancellationToken).ConfigureAwait(false);
        }

        // LeaderName can be null when no leader is known. ResolveAddress then returns null, and
        // the message tells "no leader" apart from "unknown address".
        var leader = _raftNode.LeaderName;
        var leaderAddress = ResolveAddress(leader);
        if(leaderAddress is null)
        {
            return ClusterCommandResult.Fail(leader is null ? "There is no cluster leader" : $"Address of the cluster leader {leader} is unknown", true);
        }

        // The leader gets its whole proposal time plus ordinary request time, for example 10 s + 5
        // s = 15 s, instead of the transport's default RequestTimeout.
        var result = await _transport.SendAsync<ClusterCommand, ClusterCommandResult>(
            leaderAddress, "/api/v1/cluster/internal/propose", command, _settings.ProposalTimeout + _settings.RequestTimeout, cancellationToken).ConfigureAwait(false);

        // A null result covers timeout, transport error, non-success status and unreadable JSON
        // alike.
        if(result is null)
        {
            return ClusterCommandResult.Fail($"Cluster leader {leader} did not answer", true);
        }

        if(result.Success)
        {
            // Клиент запрашивает состояние тоже через этот узел — ответ не должен опережать применённое состояние.
            await _raftNode.WaitForAppliedAsync(result.Index, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Проверки команды до стадии proposed: то, что требует чтения состояния.
    /// </summary>
    private ClusterCommand Prepare(ClusterCommand command, out string error)
    {
        // Stays null for the cases that return the command unchanged.
        error = null;

        switch(command.Type)
        {
            case ClusterCommandType.CreateIndex:
                return PrepareCreateIndex(command.Index, out error);

            case ClusterCommandType.DeleteIndex:
                if(command.IndexName is not null && State.Indexes.ContainsKey(command.IndexName))
                {
                    return command;
                }
                error = $"Index '{command.IndexName}' does not exist";
                return null;

            case ClusterCommandType.AddVoter:
                return PrepareAddVoter(command.NodeName, out error);

            case ClusterCommandType.RemoveVoter:
                return PrepareRemoveVoter(command.NodeName, out error);

            case ClusterCommandType.MoveShard:
                return PrepareMoveShard(command, out error);

            case ClusterCommandType.ShardStarted:
            case ClusterCommandType.ShardFailed:
                error = ValidateShardReport(command);
                return error is null ? command : null;

            // These command types are produced by the leader's own reconciliation and pass through
            // without checks.
            case ClusterCommandType.RegisterNode:
            case ClusterCommandType.RemoveNode:
            case ClusterCommandType.UpdateShards:
                return command;

            // SetVoters also lands here, so it can be produced only by PrepareAddVoter or
            // PrepareRemoveVoter and never requested directly.
            default:
                error = $"Cluster command {command.Type} cannot be requested";
                return null;
        }
    }

    private ClusterCommand PrepareCreateIndex(ClusterIndexInfo requested, out string error)
    {
        // A null Index yields a null name and therefore "Index name is empty".
        error = ValidateIndexName(requested?.Name);
        if(error is not null)
        {
            return null;
        }

        if(State.Indexes.ContainsKey(requested.Name))
        {
            error = $"Index '{requested.Name}' already exists";
            return null;
        }

        // Non-positive shard counts and negative replica counts fall back to settings. For
        // example, ShardCount 0 and Replicas 2 give DefaultShardCount shards with 2 replicas.
        var shardCount = requested.ShardCount > 0 ? requested.ShardCount : _settings.DefaultShardCount;
        var replicas = requested.Replicas >= 0 ? requested.Replicas : _settings.DefaultReplicas;

        // The creation time and shard placement are fixed on the leader before proposing, so every
        // node applies the same values.
        var index = new ClusterIndexInfo
        {
            Name = requested.Name,
            ShardCount = shardCount,
            Replicas = replicas,
            CreatedUtc = DateTime.UtcNow,
            Shards = ClusterAllocator.Allocate(State, GetAliveDataNodes(), shardCount, replicas)
        };

        return new ClusterCommand { Type = ClusterCommandType.CreateIndex, Index = index };
    }

    private ClusterCommand PrepareMoveShard(ClusterCommand command, out string error)
    {
        var move = new ShardMove { IndexName = command.IndexName, Shard = command.Shard, From = command.NodeName, To = command.TargetNodeName };

        // Validate returns null when the move is acceptable against the current state and the
        // alive data nodes.
        error = ClusterBalancer.Validate(State, move, GetAliveDataNodes());
        if(error is not null)
        {
            return null;
        }

        return new ClusterCommand { Type = ClusterCommandType.UpdateShards, Index = StartMove(State, move) };
    }

    private ClusterCommand PrepareAddVoter(string nodeName, out string error)
    {
        error = null;

        // The full new voter list is proposed rather than a single addition.
        var voters = _raftNode.Voters.ToList();

        var node = FindRegisteredNode(nodeName);
        if(node is null)
        {
            error = $"Node '{nodeName}' is not registered in the cluster";
            return null;
        }

        // Only nodes with the Master or Witness role may vote, so a Data-only node is refused.
        if((node.Roles & (NodeRoles.Master | NodeRoles.Witness)) == 0)
        {
            error = $"Node '{nodeName}' has no role Master or Witness";
            return null;
        }

        if(voters.Contains(node.NodeName, StringComparer.OrdinalIgnoreCase))
        {
            error = $"Node '{nodeName}' is already a voter";
            return null;
        }

        // The registered node's spelling of the name is stored, not the caller's.
        voters.Add(node.NodeName);
        return new ClusterCommand { Type = ClusterCommandType.SetVoters, Voters = voters };
    }

    private ClusterCommand PrepareRemoveVoter(string nodeName, out string error)
    {
        error = null;

        var voters = _raftNode.Voters.ToList();
        // Matching ignores case and removes every matching entry.
        var removed = voters.RemoveAll(x => string.Equals(x, nodeName, StringComparison.OrdinalIgnoreCase));
        if(removed == 0)
        {
            error = $"Node '{nodeName}' is not a voter";
            return null;
        }

        // For example, voters [a] minus a leaves an empty list, which is refused.
        if(voters.Count == 0)
        {
            error = "The last voter cannot be removed";
            return null;
        }

        return new ClusterCommand { Type = ClusterCommandType.SetVoters, Voters = voters };
    }

    /// <summary>
    /// Проверка сообщения узла о его копии шарда. Для отказа копии дополнительно сверяется первичный терм шарда.
    /// </summary>
    private string ValidateShardReport(ClusterCommand command)
    {
        if(command.IndexName is null || !State.Indexes.TryGetValue(command.IndexName, out var index))
        {
            return $"Index '{command.IndexName}' does not exist";
        }

        // A null Shards or Copies collection leaves copy null, which is reported as "no copy".
        var shard = index.Shards?.FirstOrDefault(x => x.Shard == command.Shard);
        var copy = shard?.Copies?.FirstOrDefault(x => string.Equals(x.NodeName, command.NodeName, StringComparison.OrdinalIgnoreCase));

        if(copy is null)
        {
            return $"Shard {command.IndexName}/{command.Shard} has no copy on node '{command.NodeName}'";
        }

        // Only ShardFailed compares terms: a report whose PrimaryTerm differs from the shard's
        // current term is rejected as stale. ShardStarted skips this check.
        if(command.Type == ClusterCommandType.ShardFailed && command.PrimaryTerm != shard.PrimaryTerm)
        {
            return $"Primary term {command.PrimaryTerm} of shard {command.IndexName}/{command.Shard} is stale";
        }

        return null;
    }

    /// <summary>
    /// Used by reconciliation. A failed result is logged and not returned, so the remaining
    /// reconciliation steps still run.
    /// </summary>
    private async Task ProposeLoggedAsync(ClusterCommand command, CancellationToken cancellationToken)
    {
        var result = await _raftNode.ProposeAsync(command, cancellationToken).ConfigureAwait(false);
        if(!result.Success)
        {
            _logger.Warn($"Cluster change {command.Type} failed: {result.Error}");
        }
    }

    /// <summary>Живые узлы по таблице членства вместе с самим узлом.</summary>
    private List<ClusterNodeInfo> GetAliveNodes()
    {
        // Self is appended whatever the membership table says about its liveness.
        var nodes = _membership.GetMembers().Where(x => x.IsAlive).Select(x => x.Node).ToList();
        nodes.Add(_membership.Self);
        return nodes;
    }

    /// <summary>
    /// Case-insensitive set of names for nodes whose Roles include Data.
    /// </summary>
    private HashSet<string> GetAliveDataNodes()
        => GetAliveNodes().Where(x => (x.Roles & NodeRoles.Data) != 0).Select(x => x.NodeName).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private ClusterNodeInfo FindRegisteredNode(string nodeName)
    {
        if(string.IsNullOrEmpty(nodeName))
        {
            return null;
        }

        return State.Nodes.Values.FirstOrDefault(x => string.Equals(x.NodeName, nodeName, StringComparison.OrdinalIgnoreCase));
    }

    private string ResolveAddress(string nodeName)
    {
        if(string.IsNullOrEmpty(nodeName))
        {
            return null;
        }

        // The live membership address is preferred, and the address stored in the cluster state is
        // the fallback.
        var address = _membership.Find(nodeName)?.Node.Address;
        if(address is null)
        {
            var registered = FindRegisteredNode(nodeName);
            address = registered?.Address;
        }

        return address;
    }

    /// <summary>
    /// NodeId is compared case-sensitively, Address ignoring case, and Roles exactly; any
    /// difference triggers re-registration.
    /// </summary>
    private static bool SameNode(ClusterNodeInfo left, ClusterNodeInfo right)
        => string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
            && string.Equals(left.Address, right.Address, StringComparison.OrdinalIgnoreCase)
            && left.Roles == right.Roles;

    private static string ValidateIndexName(string name)
    {
        if(string.IsNullOrWhiteSpace(name))
        {
            return "Index name is empty";
        }

        if(name.Length > MaxIndexNameLength)
        {
            return $"Index name is longer than {MaxIndexNameLength}";
        }

        // GetInvalidFileNameChars differs by platform, so '/' and '\\' are also checked explicitly
        // and are rejected on every OS.
        if(name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
        {
            return $"Index name '{name}' contains characters not allowed in a folder name";
        }

        // Names made only of dots, such as "." or "..", would refer to the current or parent
        // folder.
        if(name.Trim('.').Length == 0)
        {
            return $"Index name '{name}' is not allowed as a folder name";
        }

        return null;
    }
}
