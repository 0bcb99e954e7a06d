using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed partial class RaftNode
    {
        /// <summary>
        /// Handles a request from a leader: keep-alive, replication of the log entries and
        /// announcement of the node. A node answers with its term and with the last stored index, or
        /// with the index from which the leader has to resend the entries when the logs differ.
        /// </summary>
        public HeartbeatResponse HandleHeartbeat(HeartbeatRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            lock (_sync)
            {
                // A rejected leader still gets this node's identity and term. Success stays false
                // and no mismatch is signalled.
                if (!AcceptLeaderLocked(request.Term, request.LeaderName, request.ClusterId))
                {
                    return new HeartbeatResponse { Term = _state.CurrentTerm, Node = _membership.Self };
                }

                return AppendEntriesLocked(request);
            }
        }

        /// <summary>
        /// Installs the snapshot of the cluster state on a node which is too far behind.
        /// </summary>
        public InstallSnapshotResponse HandleInstallSnapshot(InstallSnapshotRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            lock (_sync)
            {
                if (!AcceptLeaderLocked(request.Term, request.LeaderName, request.ClusterId))
                {
                    return new InstallSnapshotResponse { Term = _state.CurrentTerm };
                }

                RaftSnapshot snapshot = request.Snapshot;

                // A snapshot no newer than what is already applied is acknowledged without being
                // installed.
                if (snapshot != null && snapshot.Index > _lastApplied)
                {
                    _log.InstallSnapshot(snapshot);
                    _stateMachine.Restore(snapshot);

                    _lastApplied = snapshot.Index;
                    _commitIndex = Math.Max(_commitIndex, snapshot.Index);

                    // Voters are refreshed from the new log state, because the snapshot may have
                    // replaced the configuration entry.
                    RefreshVotersLocked();
                    ApplyCommittedLocked();

                    _logger.Info($"Cluster node {_settings.NodeName} installed a snapshot at {snapshot.Index}");
                }

                return new InstallSnapshotResponse { Term = _state.CurrentTerm, Success = true };
            }
        }

        /// <summary>
        /// Accepts a request of a leader with a given term: a lower term is rejected, the leader of a
        /// new term becomes known.
        /// </summary>
        private bool AcceptLeaderLocked(long term, string leaderName, string clusterId)
        {
            if (term < _state.CurrentTerm)
            {
                return false;
            }

            // A leader of an alien cluster gets the negative answer: the discovery has to be incorrect.
            if (!string.IsNullOrEmpty(_state.ClusterId) && !string.IsNullOrEmpty(clusterId) &&
                !string.Equals(_state.ClusterId, clusterId, StringComparison.Ordinal))
            {
                _logger.Warn($"Request of leader {leaderName} from cluster {clusterId} is rejected");
                return false;
            }

            // Two masters of the same term can not exist; the request is not accepted in such a case.
            if (_role == RaftRole.Leader && term == _state.CurrentTerm)
            {
                _logger.Error($"Two cluster leaders in term {term}: {_settings.NodeName}, {leaderName}");
                return false;
            }

            // A candidate that sees a leader of its own term becomes a follower without changing
            // the term.
            if (term > _state.CurrentTerm || _role != RaftRole.Follower)
            {
                StepDownLocked(term);
            }

            if (!string.Equals(_leaderName, leaderName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Info($"Cluster leader is {leaderName}, term {term}");
            }

            DateTime now = DateTime.UtcNow;

            _leaderName = leaderName;
            _lastLeaderContactUtc = now;
            ResetElectionDeadline(now);

            // The cluster identity is stored after the first accepted request of the master.
            if (string.IsNullOrEmpty(_state.ClusterId) && !string.IsNullOrEmpty(clusterId))
            {
                _state.ClusterId = clusterId;
                Persist();

                _membership.SetClusterId(clusterId);
            }

            return true;
        }

        /// <summary>
        /// Checks that the log has the previous entry, stores the entries and applies the committed
        /// control commands.
        /// </summary>
        private HeartbeatResponse AppendEntriesLocked(HeartbeatRequest request)
        {
            List<RaftLogEntry> entries = request.Entries ?? new List<RaftLogEntry>();
            long prevIndex = request.PrevLogIndex;
            long prevTerm = request.PrevLogTerm;

            // Entries which are already included in the snapshot are committed, the remaining ones
            // follow from the snapshot index.
            if (prevIndex < _log.SnapshotIndex)
            {
                // Entries at or below the snapshot are already applied, so they are dropped and
                // the matching check starts at the snapshot's index and term.
                entries = entries.Where(x => x.Index > _log.SnapshotIndex).ToList();
                prevIndex = _log.SnapshotIndex;
                prevTerm = _log.SnapshotTerm;
            }

            // A gap: tell where the log ends.
            if (prevIndex > _log.LastIndex)
            {
                return Mismatch(_log.LastIndex + 1);
            }

            long termLocked = _log.TermAt(prevIndex);
            if (termLocked != prevTerm)
            {
                // Ask the leader to resend from the first index of the conflicting term.
                return Mismatch(FirstIndexOfTermLocked(prevIndex, termLocked));
            }

            MergeEntriesLocked(entries);

            // The match reported back covers only this request's range. Entries beyond it are not
            // confirmed, because they may differ from the leader's log.
            long appliedUpTo = entries.Count > 0 ? entries[entries.Count - 1].Index : prevIndex;

            if (request.LeaderCommit > _commitIndex)
            {
                // The commit index never passes what this request verified, and it never goes
                // backwards.
                _commitIndex = Math.Max(_commitIndex, Math.Min(request.LeaderCommit, appliedUpTo));
                ApplyCommittedLocked();
            }

            return new HeartbeatResponse
            {
                Term = _state.CurrentTerm,
                Success = true,
                MatchIndex = appliedUpTo,
                Node = _membership.Self
            };
        }

        private HeartbeatResponse Mismatch(long conflictIndex)
        {
            return new HeartbeatResponse
            {
                Term = _state.CurrentTerm,
                LogMismatch = true,
                ConflictIndex = conflictIndex,
                Node = _membership.Self
            };
        }

        /// <summary>
        /// Returns the first index of the term which contains the entry at the given index.
        /// </summary>
        private long FirstIndexOfTermLocked(long index, long term)
        {
            long first = index;

            // The scan stops above the snapshot index, because terms of compacted entries are not
            // read here.
            while (first - 1 > _log.SnapshotIndex && _log.TermAt(first - 1) == term)
            {
                first--;
            }

            return first;
        }

        /// <summary>
        /// Copies the new entries of the request into the log without changing the correct entries
        /// with the same terms; removes the invalid suffix of the log after the first different
        /// entry with the index from the request.
        /// </summary>
        private void MergeEntriesLocked(List<RaftLogEntry> entries)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                RaftLogEntry entry = entries[i];

                if (entry.Index <= _log.LastIndex)
                {
                    // Existing entries with the same term are kept. Truncating them could drop
                    // entries that are already committed, for example when an older, delayed
                    // request arrives.
                    if (_log.TermAt(entry.Index) == entry.Term)
                    {
                        continue;
                    }

                    // Everything from the first conflict onward is removed before the rest of the
                    // batch is appended, keeping the log contiguous.
                    _log.TruncateFrom(entry.Index);
                }

                _log.Append(entries.Skip(i).ToList());
                // Voters are recomputed because truncation may have removed a configuration entry
                // or the appended batch may contain one.
                RefreshVotersLocked();

                return;
            }
        }
    }
}
