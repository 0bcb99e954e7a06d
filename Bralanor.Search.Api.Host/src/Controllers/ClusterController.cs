/*
 * Exposes the cluster's HTTP surface. Public read endpoints report Raft state, metadata, routing,
 * membership, health and metrics. Public write endpoints turn admin requests into commands on the
 * cluster state service. Endpoints under internal/ carry node-to-node traffic (handshake, votes,
 * heartbeats, snapshots, proposals, metrics) and are hidden from the API description. Read
 * endpoints check ClusterSettings.Enabled first and mostly answer 404 when clustering is off,
 * while State, Health and Metrics still answer with a reduced view. Write results share one status
 * mapping in ToResult, whereas Propose hands the raw result back to the calling node.
 */
using Bralanor.Search.Api.Host.Cluster;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Microsoft.AspNetCore.Mvc;

namespace Bralanor.Search.Api.Host.Controllers
{
    [ApiController]
    [Route("api/v1/cluster")]
    public sealed class ClusterController : ControllerBase
    {
        private readonly ClusterSettings _settings;
        private readonly IClusterMembership _membership;
        private readonly IRaftNode _raftNode;
        private readonly IClusterStateService _stateService;
        private readonly IClusterTransport _transport;
        private readonly NodeMetricsCollector _metrics;

        public ClusterController(
            ClusterSettings settings,
            IClusterMembership membership,
            IRaftNode raftNode,
            IClusterStateService stateService,
            IClusterTransport transport,
            NodeMetricsCollector metrics)
        {
            _settings = settings;
            _membership = membership;
            _raftNode = raftNode;
            _stateService = stateService;
            _transport = transport;
            _metrics = metrics;
        }

        [HttpGet("state")]
        public IActionResult State()
        {
            // With clustering off the Raft node is not consulted, and a minimal view carrying only
            // the node name and Enabled = false is returned instead of 404.
            if (_settings.Enabled == false)
                return Ok(new ClusterStateView { Enabled = false, NodeName = _settings.NodeName });
            return Ok(_raftNode.GetState());
        }

        [HttpGet("metadata")]
        public IActionResult Metadata()
        {
            if (_settings.Enabled == false) return NotFound();
            return Ok(_stateService.State);
        }

        [HttpGet("routing")]
        public IActionResult Routing(string index)
        {
            // An empty or missing index name is treated like an unknown index and answers 404, not
            // 400; otherwise the routing info is looked up in the current metadata dictionary.
            if (_settings.Enabled == false || string.IsNullOrEmpty(index)) return NotFound();
            return _stateService.State.Indexes.TryGetValue(index, out var info) ? Ok(info) : (IActionResult)NotFound();
        }

        [HttpGet("nodes")]
        public IActionResult Nodes()
        {
            if (_settings.Enabled == false) return NotFound();
            return Ok(_membership.GetMembers());
        }

        [HttpGet("health")]
        public IActionResult Health()
        {
            if (_settings.Enabled == false) return Ok(new { status = "disabled" });
            var state = _raftNode.GetState();
            var meta = _stateService.State;
            // alive counts only entries of state.Nodes, and the two +1 offsets in the response add
            // one node beyond that list. So 2 listed peers with 1 alive report knownNodes 3 and
            // healthyNodes 2.
            var alive = state.Nodes.Count(x => x.IsAlive);
            var unassignedIndexes = meta.Indexes.Values.Count(ClusterAllocator.HasUnassigned);
            // Counts shards, not indexes, that have at least one copy with RelocatingFrom set,
            // though the total is reported as recoveringIndexes; a null Shards list counts as
            // none.
            var recovering = meta.Indexes.Values.SelectMany(x => x.Shards ?? new List<ShardRouting>())
                .Count(x => x.Copies.Any(c => c.RelocatingFrom is not null));
            // Red whenever no leader is known, regardless of the other counts. Green only when
            // every listed node is alive and no index reports unassigned shards; otherwise yellow.
            // Example: leader known and 3 listed nodes with 2 alive gives yellow.
            var status = state.LeaderName is null ? "red" :
                alive == state.Nodes.Count && unassignedIndexes == 0 ? "green" : "yellow";
            return Ok(new
            {
                status,
                leaderName = state.LeaderName,
                term = state.Term,
                metadataVersion = meta.Version,
                knownNodes = state.Nodes.Count + 1,
                healthyNodes = alive + 1,
                indexCount = meta.Indexes.Count,
                unassignedIndexes,
                recoveringIndexes = recovering
            });
        }

        [HttpPost("indexes")]
        public async Task<IActionResult> CreateIndex([FromBody] CreateClusterIndexRequest request, CancellationToken cancellationToken)
        {
            // A missing body gets 400 before the state service is reached.
            if (request is null) return BadRequest();
            var result = await _stateService.CreateIndexAsync(request, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        [HttpDelete("indexes/{name}")]
        public async Task<IActionResult> DeleteIndex(string name, CancellationToken cancellationToken)
        {
            var result = await _stateService.DeleteIndexAsync(name, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        // Перемещение одной копии шарда между нодами вручную.
        [HttpPost("indexes/{name}/shards/{shard}/move")]
        public async Task<IActionResult> MoveShard(string name, int shard, [FromBody] MoveShardRequest request, CancellationToken cancellationToken)
        {
            if (request is null) return BadRequest();
            // Route values name the index and shard number; the body supplies only the source and
            // target nodes of the single copy to move.
            var move = new ShardMove
            {
                IndexName = name,
                Shard = shard,
                From = request.From,
                To = request.To
            };
            var result = await _stateService.MoveShardAsync(move, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        [HttpPut("voters/{name}")]
        public async Task<IActionResult> AddVoter(string name, CancellationToken cancellationToken)
        {
            var result = await _stateService.AddVoterAsync(name, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        [HttpDelete("voters/{name}")]
        public async Task<IActionResult> RemoveVoter(string name, CancellationToken cancellationToken)
        {
            var result = await _stateService.RemoveVoterAsync(name, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        /// <summary>Исключить ноду из кластера: снять голос, удалить ноду из метаданных, убрать из списка участников.</summary>
        [HttpDelete("nodes/{name}")]
        public async Task<IActionResult> RemoveNode(string name, CancellationToken cancellationToken)
        {
            if (_settings.Enabled == false) return NotFound();
            if (string.IsNullOrEmpty(name)) return BadRequest();
            // Voter names are compared case-insensitively. The vote is withdrawn before the node
            // is dropped from metadata, and a failed withdrawal returns its own status here,
            // leaving metadata and membership untouched.
            if (_raftNode.Voters.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            {
                var voter = await _stateService.RemoveVoterAsync(name, cancellationToken).ConfigureAwait(false);
                if (voter.Success == false) return ToResult(voter);
            }
            // The RemoveNode command goes through ExecuteOnLeaderAsync, the same path Propose uses
            // for commands from other nodes.
            var result = await _stateService.ExecuteOnLeaderAsync(new ClusterCommand
            {
                Type = ClusterCommandType.RemoveNode,
                NodeName = name
            }, cancellationToken).ConfigureAwait(false);
            // The local membership entry is removed whatever the command's outcome; the HTTP
            // status still reflects that outcome through ToResult.
            _membership.Remove(name);
            return ToResult(result);
        }

        [HttpPost("internal/handshake")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ClusterInternal]
        public IActionResult Handshake([FromBody] HandshakeRequest request)
        {
            // A request without a node description is rejected. A node handshaking with itself is
            // accepted without calling TryAccept, so Reason stays null.
            if (request?.Node is null) return BadRequest();
            string reason = null;
            var accepted = _membership.IsSelf(request.Node) || _membership.TryAccept(request.Node, out reason);
            // The response carries this node's own description, term and known leader even when
            // Accepted is false, so the caller learns them either way.
            return Ok(new HandshakeResponse
            {
                Accepted = accepted,
                Reason = reason,
                Node = _membership.Self,
                Term = _raftNode.Term,
                LeaderName = _raftNode.LeaderName
            });
        }

        [HttpPost("internal/vote")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ClusterInternal]
        public IActionResult Vote([FromBody] VoteRequest request)
        {
            if (request is null) return BadRequest();
            // Vote, heartbeat and snapshot handlers only null-check and return the Raft node's
            // reply as 200, so acceptance or rejection travels in the body.
            return Ok(_raftNode.HandleVote(request));
        }

        [HttpPost("internal/heartbeat")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ClusterInternal]
        public IActionResult Heartbeat([FromBody] HeartbeatRequest request)
        {
            if (request is null) return BadRequest();
            return Ok(_raftNode.HandleHeartbeat(request));
        }

        [HttpPost("internal/snapshot")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ClusterInternal]
        public IActionResult Snapshot([FromBody] InstallSnapshotRequest request)
        {
            if (request is null) return BadRequest();
            return Ok(_raftNode.HandleInstallSnapshot(request));
        }

        [HttpPost("internal/propose")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ClusterInternal]
        public async Task<IActionResult> Propose([FromBody] ClusterCommand command, CancellationToken cancellationToken)
        {
            if (command is null) return BadRequest();
            // Unlike the public write endpoints, this always returns 200 with the command result.
            // A failure, including LeaderUnavailable, therefore reaches the proposing node in the
            // body rather than as 409 or 503.
            var result = await _stateService.ExecuteOnLeaderAsync(command, cancellationToken).ConfigureAwait(false);
            return Ok(result);
        }

        // Per-node resource metrics: the local node plus every known member,
        // each fetched through the internal endpoint.
        [HttpGet("metrics")]
        public async Task<IActionResult> Metrics(CancellationToken cancellationToken)
        {
            // The local sample is collected first and stays first in the list; with clustering off
            // it is the only entry.
            var result = new List<NodeMetrics> { _metrics.CollectLocal() };
            if (_settings.Enabled)
            {
                var members = _membership.GetMembers();
                // Each member fetch gets its own 4-second timeout, and all fetches are started
                // before any is awaited.
                var timeout = TimeSpan.FromSeconds(4);
                var tasks = members.Select(async member =>
                {
                    var address = member.Node?.Address;
                    // Members without an address yield null and are filtered out before the merge,
                    // so they are absent from the output entirely.
                    if (string.IsNullOrWhiteSpace(address)) return null;
                    var fetched = await _transport.SendAsync<NodeMetricsRequest, NodeMetrics>(
                            address, "/api/v1/cluster/internal/metrics", new NodeMetricsRequest(), timeout, cancellationToken)
                        .ConfigureAwait(false);
                    // A null reply becomes an unreachable entry built from the membership record,
                    // so a silent node still appears in the list.
                    if (fetched is null)
                    {
                        return new NodeMetrics
                        {
                            NodeName = member.Node?.NodeName,
                            Address = address,
                            Roles = member.Node?.Roles.ToString(),
                            Version = member.Node?.Version,
                            Reachable = false
                        };
                    }
                    fetched.Reachable = true;
                    // The remote node's self-reported address is kept; the membership address
                    // fills in only when that is blank.
                    if (string.IsNullOrWhiteSpace(fetched.Address)) fetched.Address = address;
                    return fetched;
                }).ToList();
                // Task.WhenAll keeps member order, so remote entries follow the order returned by
                // GetMembers.
                var remote = await Task.WhenAll(tasks).ConfigureAwait(false);
                result.AddRange(remote.Where(m => m is not null));
            }
            return Ok(result);
        }

        [HttpPost("internal/metrics")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ClusterInternal]
        public IActionResult InternalMetrics()
        {
            // Answers the fan-out from Metrics on peer nodes. It returns only the local sample, so
            // requests never cascade further.
            return Ok(_metrics.CollectLocal());
        }

        private IActionResult ToResult(ClusterCommandResult result)
        {
            // Success is 200, a missing leader is 503, and any other failure is 409; the result
            // object is the body in every case.
            if (result.Success) return Ok(result);
            if (result.LeaderUnavailable) return StatusCode(503, result);
            return Conflict(result);
        }
    }
}
