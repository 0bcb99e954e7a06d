/*
 * Turns client index and delete calls into shard operations, groups them by the shard each id
 * hashes to, and writes every group to that shard's primary in parallel. IndexAsync and
 * DeleteAsync only build the operation list, and WriteAsync checks that the index exists in the
 * cluster state, groups the operations and merges the per-shard results. WriteShardAsync retries a
 * group while the reply says the target is not the primary. SendToPrimaryAsync reads the cluster
 * state anew on each try, so a primary change recorded between tries redirects the next send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards
{
    /// <summary>
    /// The write-coordinating node: it takes a client request, splits the records
    /// by the shards and sends each group to the shard's primary copy.
    /// </summary>
    public sealed class ClusterWriteCoordinator : IClusterWriteCoordinator
    {
        /// <summary>
        /// With three attempts, a group waits through at most two 500 ms delays (1 s in total)
        /// besides its three sends.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
        private const int MaxAttempts               = 3;

        private readonly ClusterSettings           _settings;
        private readonly IClusterStateService      _stateService;
        private readonly IShardReplicationService  _replication;
        private readonly IClusterMembership        _membership;
        private readonly IClusterTransport         _transport;

        public ClusterWriteCoordinator(ClusterDependencies dependencies, IClusterStateService stateService, IShardReplicationService replication)
        {
            if (dependencies == null)
                throw new ArgumentNullException(nameof(dependencies));

            _settings     = dependencies.Settings;
            _membership   = dependencies.Membership;
            _transport    = dependencies.Transport;
            _stateService = stateService;
            _replication  = replication;
        }

        /// <inheritdoc />
        public Task<ClusterWriteResult> IndexAsync(string indexName, List<DocumentData> documents, CancellationToken cancellationToken)
        {
            // Null documents and documents with no fields are dropped, so they are not counted in
            // the result's Count. A generated id is written back onto the caller's own document
            // object.
            var operations = (documents ?? new List<DocumentData>())
                .Where(x => x?.Fields?.Count > 0)
                .Select(x =>
                {
                    // A document without an Id gets it here — the same shard both for the add and for a later update
                    x.Id = String.IsNullOrEmpty(x.Id) ? Guid.NewGuid().ToString() : x.Id;

                    return new ShardOperation
                    {
                        Type     = ShardOperationType.Index,
                        Id       = x.Id,
                        Document = x
                    };
                })
                .ToList();

            return WriteAsync(indexName, operations, cancellationToken);
        }

        /// <inheritdoc />
        public Task<ClusterWriteResult> DeleteAsync(string indexName, List<string> ids, CancellationToken cancellationToken)
        {
            // Empty ids are dropped and duplicates collapse with ordinal comparison, so "a" and
            // "A" remain two separate deletes.
            var operations = (ids ?? new List<string>())
                .Where(x => !String.IsNullOrEmpty(x))
                .Distinct(StringComparer.Ordinal)
                .Select(x => new ShardOperation
                {
                    Type = ShardOperationType.Delete,
                    Id   = x
                })
                .ToList();

            return WriteAsync(indexName, operations, cancellationToken);
        }

        private async Task<ClusterWriteResult> WriteAsync(string indexName, List<ShardOperation> operations, CancellationToken cancellationToken)
        {
            var result = new ClusterWriteResult { Count = operations.Count };

            // When clustering is off or the index is unknown, no shard is contacted and the result
            // carries only Count and this error.
            if (!_settings.Enabled || indexName == null || !_stateService.State.Indexes.TryGetValue(indexName, out var index))
            {
                result.Errors.Add($"Distributed index '{indexName}' does not exist");

                return result;
            }

            // The id defines the shard, and with it — the primary; the whole group goes to one node in one request
            var groups = operations
                .GroupBy(x => ClusterShardHash.GetShard(x.Id, index.ShardCount))
                .Select(x => new ShardWriteRequest
                {
                    IndexName  = indexName,
                    Shard      = x.Key,
                    Operations = x.ToList()
                })
                .ToList();

            // Task.WhenAll returns results in the same order as the tasks, which the loop below
            // relies on to pair results[i] with groups[i].
            var results = await Task.WhenAll(groups.Select(x => WriteShardAsync(x, cancellationToken))).ConfigureAwait(false);

            for (var i = 0; i < groups.Count; i++)
            {
                // Ids lists only the ids of groups that succeeded, so a partial write still
                // reports what landed.
                if (results[i].Success)
                    result.Ids.AddRange(groups[i].Operations.Select(x => x.Id));
                else
                {
                    result.Errors.Add($"Shard {groups[i].Shard}: {results[i].Error}");
                    // Set when any failing group ended on a not-primary reply; other failures
                    // leave the flag unchanged.
                    result.ShardUnavailable |= results[i].NotPrimary;
                }
            }

            // An empty operation list makes no groups, so it reports success with Count 0.
            result.Success = result.Errors.Count == 0;

            return result;
        }

        /// <summary>
        /// Sends a request to the shard primary. If the answer is "not the primary" — the failover already happened, but the coordinator does not know yet — it checks the state again and takes the new primary.
        /// </summary>
        private async Task<ShardWriteResult> WriteShardAsync(ShardWriteRequest request, CancellationToken cancellationToken)
        {
            // Returned only if the loop never runs; it keeps result definitely assigned.
            var result = ShardWriteResult.Fail("No attempt", notPrimary: true);

            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // A cancelled token makes this delay throw, and that exception propagates out
                // through Task.WhenAll instead of becoming a shard error.
                if (attempt > 0)
                    await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);

                result = await SendToPrimaryAsync(request, cancellationToken).ConfigureAwait(false);

                // Only not-primary failures are retried; any other failure returns at once.
                if (result.Success || !result.NotPrimary)
                    return result;
            }

            return result;
        }

        private async Task<ShardWriteResult> SendToPrimaryAsync(ShardWriteRequest request, CancellationToken cancellationToken)
        {
            var state   = _stateService.State;
            var primary = ClusterRouting.FindPrimary(ClusterRouting.FindShard(state, request.IndexName, request.Shard));

            // A missing primary is flagged as not-primary so that WriteShardAsync retries it after
            // the state may have named one.
            if (primary?.NodeName == null)
                return ShardWriteResult.Fail("The shard has no primary", notPrimary: true);

            // The local node: the request goes directly, to the same shard service, without HTTP
            if (ClusterRouting.IsSameNode(primary.NodeName, _settings.NodeName))
                return await _replication.WriteAsync(request, cancellationToken).ConfigureAwait(false);

            var address = ClusterRouting.ResolveAddress(_membership, state, primary.NodeName);

            if (address == null)
                return ShardWriteResult.Fail($"Address of node {primary.NodeName} is unknown", notPrimary: true);

            // The wait for the reply is the replication timeout plus the proposal timeout from the
            // settings.
            var result = await _transport.SendAsync<ShardWriteRequest, ShardWriteResult>
                (address, "/api/v1/cluster/internal/shard/write", request, _settings.ReplicationTimeout + _settings.ProposalTimeout, cancellationToken).ConfigureAwait(false);

            // A null reply is reported as not-primary, which makes it retryable like a stale
            // primary.
            return result ?? ShardWriteResult.Fail($"Primary {primary.NodeName} did not answer", notPrimary: true);
        }
    }
}
