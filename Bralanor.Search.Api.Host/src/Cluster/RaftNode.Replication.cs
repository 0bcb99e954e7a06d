using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed partial class RaftNode
    {
        /// <summary>
        /// Sending state of a single follower.
        /// </summary>
        private sealed class FollowerProgress
        {
            /// <summary>
            /// Index of the next log entry sent to the follower.
            /// </summary>
            public long NextIndex { get; set; }

            /// <summary>
            /// Index of the last log entry stored by the follower.
            /// </summary>
            public long MatchIndex { get; set; }

            /// <summary>
            /// True when an append or snapshot request is waiting for a response from the follower.
            /// </summary>
            public bool InFlight { get; set; }

            /// <summary>
            /// Earliest time of the next keep-alive request when a log change is not pending.
            /// </summary>
            public DateTime NextHeartbeatUtc { get; set; }

            /// <summary>
            /// When the last request to this follower has failed, repeat it after this time.
            /// </summary>
            public DateTime RetryAfterUtc { get; set; }

            /// <summary>
            /// Last time when the follower has answered with the current term.
            /// </summary>
            public DateTime LastAckUtc { get; set; }
        }

        /// <summary>
        /// Builds the due append, keep-alive and snapshot requests for the followers. The returned
        /// actions are run outside of the lock.
        /// </summary>
        private List<Action> PrepareReplicationLocked(DateTime now, CancellationToken cancellationToken)
        {
            var sends = new List<Action>();
            HashSet<string> peers = GetPeerNamesLocked();

            foreach (string name in peers)
            {
                string address = ResolveAddressLocked(name);
                if (address == null)
                {
                    continue;
                }

                if (!_progress.TryGetValue(name, out FollowerProgress progress))
                {
                    // A new follower is assumed to hold the whole log. A mismatch reply walks
                    // NextIndex back.
                    progress = new FollowerProgress { NextIndex = _log.LastIndex + 1 };
                    _progress[name] = progress;
                }

                // At most one request per follower is in flight, and a failed request is retried
                // only after RetryAfterUtc.
                if (progress.InFlight || now < progress.RetryAfterUtc)
                {
                    continue;
                }

                bool hasNewEntries = progress.NextIndex <= _log.LastIndex;
                if (!hasNewEntries && now < progress.NextHeartbeatUtc)
                {
                    continue;
                }

                progress.InFlight = true;
                progress.NextHeartbeatUtc = now + _settings.HeartbeatInterval;

                // A follower whose next index is already compacted can only be caught up with the
                // snapshot.
                sends.Add(progress.NextIndex <= _log.SnapshotIndex
                    ? CreateSnapshotSendLocked(address, progress, cancellationToken)
                    : CreateAppendSendLocked(address, progress, cancellationToken));
            }

            return sends;
        }

        /// <summary>
        /// Builds a request which replicates the log entries after the last stored index of the
        /// follower, or an empty keep-alive when the follower already has all log entries.
        /// </summary>
        private Action CreateAppendSendLocked(string address, FollowerProgress progress,
            CancellationToken cancellationToken)
        {
            long prevIndex = progress.NextIndex - 1;

            var request = new HeartbeatRequest
            {
                Term = _state.CurrentTerm,
                LeaderName = _settings.NodeName,
                ClusterId = _state.ClusterId,
                PrevLogIndex = prevIndex,
                PrevLogTerm = _log.TermAt(prevIndex),
                Entries = _log.GetFrom(progress.NextIndex, _settings.MaxEntriesPerRequest),
                LeaderCommit = _commitIndex
            };

            // The request is built under the lock so that the entries and commit index form one
            // consistent view; the send happens later outside it.
            return () => _ = SendAppendAsync(address, progress, request, cancellationToken);
        }

        /// <summary>
        /// Builds a request which installs the latest snapshot on a follower which is too far behind.
        /// </summary>
        private Action CreateSnapshotSendLocked(string address, FollowerProgress progress,
            CancellationToken cancellationToken)
        {
            var request = new InstallSnapshotRequest
            {
                Term = _state.CurrentTerm,
                LeaderName = _settings.NodeName,
                ClusterId = _state.ClusterId,
                Snapshot = _log.Snapshot
            };

            return () => _ = SendSnapshotAsync(address, progress, request, cancellationToken);
        }

        /// <summary>
        /// Sends a request which replicates the log entries or keeps the node alive.
        /// </summary>
        private async Task SendAppendAsync(string address, FollowerProgress progress, HeartbeatRequest request,
            CancellationToken cancellationToken)
        {
            HeartbeatResponse response = await CallAsync<HeartbeatRequest, HeartbeatResponse>(address,
                    "/api/v1/cluster/internal/heartbeat", request, cancellationToken)
                .ConfigureAwait(false);

            lock (_sync)
            {
                OnAppendResponseLocked(progress, request, response);
            }

            if (response?.Node != null && response.Success)
            {
                _membership.TryAccept(response.Node, out string name);
            }
        }

        /// <summary>
        /// Updates the sending state of a follower from the response of the heartbeat request.
        /// </summary>
        private void OnAppendResponseLocked(FollowerProgress progress, HeartbeatRequest request,
            HeartbeatResponse response)
        {
            progress.InFlight = false;
            if (!IsCurrentLeaderResponseLocked(progress, request.Term, response?.Term))
            {
                return;
            }

            // A rejection without a log mismatch comes from a stale term or a refused leader. It
            // does not count as contact.
            if (!response.Success && !response.LogMismatch)
            {
                return;
            }

            progress.LastAckUtc = DateTime.UtcNow;

            if (response.Success)
            {
                // The follower now holds everything up to the last sent entry. For example,
                // PrevLogIndex 7 with 3 entries gives a match index of 10. Max keeps a late reply
                // from lowering it.
                long matchIndex = request.PrevLogIndex + (request.Entries?.Count ?? 0);
                progress.MatchIndex = Math.Max(progress.MatchIndex, matchIndex);
                progress.NextIndex = progress.MatchIndex + 1;

                AdvanceCommitLocked();
                return;
            }

            // A log mismatch: continue from the index which the follower has asked for.
            progress.NextIndex = Math.Max(1, Math.Min(response.ConflictIndex, progress.NextIndex - 1));
        }

        /// <summary>
        /// Sends a request which installs the latest snapshot.
        /// </summary>
        private async Task SendSnapshotAsync(string address, FollowerProgress progress,
            InstallSnapshotRequest request, CancellationToken cancellationToken)
        {
            InstallSnapshotResponse response = await CallAsync<InstallSnapshotRequest, InstallSnapshotResponse>(
                    address, "/api/v1/cluster/internal/snapshot", request, cancellationToken)
                .ConfigureAwait(false);

            lock (_sync)
            {
                progress.InFlight = false;
                if (!IsCurrentLeaderResponseLocked(progress, request.Term, response?.Term) || !response.Success)
                {
                    return;
                }

                progress.LastAckUtc = DateTime.UtcNow;
                progress.MatchIndex = Math.Max(progress.MatchIndex, request.Snapshot.Index);
                progress.NextIndex = progress.MatchIndex + 1;

                AdvanceCommitLocked();
            }
        }

        /// <summary>
        /// Checks that a response belongs to the current leadership and steps down on a higher term.
        /// Responses of the older terms are ignored, a missing response is retried after the interval
        /// of a keep-alive.
        /// </summary>
        private bool IsCurrentLeaderResponseLocked(FollowerProgress progress, long requestTerm,
            long? responseTerm)
        {
            if (!responseTerm.HasValue)
            {
                // A failed call delays retries by one heartbeat interval instead of retrying on
                // every tick.
                progress.RetryAfterUtc = DateTime.UtcNow + _settings.HeartbeatInterval;
                return false;
            }

            if (responseTerm.Value > _state.CurrentTerm)
            {
                StepDownLocked(responseTerm.Value);
                return false;
            }

            // A reply to a request from an older term, or that arrives after leadership was lost,
            // is ignored.
            return _role == RaftRole.Leader && _state.CurrentTerm == requestTerm;
        }

        /// <summary>
        /// Sends a cluster request through the transport, logs the transport errors and returns null
        /// when the request has failed.
        /// </summary>
        private async Task<TResponse> CallAsync<TRequest, TResponse>(string address, string path,
            TRequest request, CancellationToken cancellationToken)
            where TResponse : class
        {
            try
            {
                return await _transport.SendAsync<TRequest, TResponse>(address, path, request, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error($"Cluster request {path} to {address} failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the names of all known nodes which take part in the replication: the voters, the
        /// nodes of the cluster state and the announced members, except the local node.
        /// </summary>
        private HashSet<string> GetPeerNamesLocked()
        {
            var names = new HashSet<string>(_voters, StringComparer.OrdinalIgnoreCase);

            // Known nodes that are not voters still receive the log, so a new voter can catch up
            // as a non-voter first.
            names.UnionWith(_stateMachine.State.Nodes.Keys);
            names.UnionWith(_membership.GetMembers().Select(x => x.Node.NodeName));
            names.RemoveWhere(IsSelfName);

            return names;
        }

        /// <summary>
        /// Returns the announced address of a node: from the known members, or from the nodes of the
        /// cluster state which keep the last announced address.
        /// </summary>
        private string ResolveAddressLocked(string name)
        {
            ClusterMember member = _membership.Find(name);
            if (member != null)
            {
                return member.Node.Address;
            }

            Dictionary<string, ClusterNodeInfo> nodes = _stateMachine.State.Nodes;
            ClusterNodeInfo node = nodes.TryGetValue(name, out ClusterNodeInfo exact)
                ? exact
                : nodes.Values.FirstOrDefault(x => string.Equals(x.NodeName, name, StringComparison.OrdinalIgnoreCase));

            return node?.Address;
        }
    }
}
