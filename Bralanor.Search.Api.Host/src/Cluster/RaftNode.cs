using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster
{
    /// <summary>
    /// Raft node: election with a pre-vote, log replication, promotion of a new voter as non-voter
    /// followed by an atomic configuration change, application of committed entries in the cluster
    /// state machine.
    /// </summary>
    public sealed partial class RaftNode : IRaftNode
    {
        /// <summary>
        /// Interval between polls while waiting for the local node to apply an entry.
        /// </summary>
        private static readonly TimeSpan AppliedPollInterval = TimeSpan.FromMilliseconds(20);

        private readonly ClusterSettings _settings;
        private readonly IClusterLocalDb _localDb;
        private readonly IRaftLog _log;
        private readonly IClusterStateMachine _stateMachine;
        private readonly IClusterMembership _membership;
        private readonly IClusterTransport _transport;
        private readonly ILocalLogger _logger;

        /// <summary>
        /// Persistent state of the node. It is loaded on the start of the service and is never null
        /// afterwards.
        /// </summary>
        private ClusterLocalState _state;

        /// <summary>
        /// Index of the last entry of the log which changes the configuration. Zero when the log
        /// has no such entry.
        /// </summary>
        private long _configIndex;

        /// <summary>
        /// Index of the last committed entry of the log.
        /// </summary>
        private long _commitIndex;

        /// <summary>
        /// Index of the last entry of the log applied to the cluster state machine.
        /// </summary>
        private long _lastApplied;

        /// <summary>
        /// Current role of the node.
        /// </summary>
        private RaftRole _role;

        /// <summary>
        /// Name of the current leader. It can be null when the leader is not known.
        /// </summary>
        private string _leaderName;

        /// <summary>
        /// Time when the node became the leader.
        /// </summary>
        private DateTime _leaderSinceUtc;

        /// <summary>
        /// Value which is not zero while a vote round is running. The flag protects the node from
        /// overlapping rounds.
        /// </summary>
        private int _electing;

        private readonly object _sync = new object();

        /// <summary>
        /// States of followers with the next index of the log which is sent to a follower, the last
        /// replicated index and the in flight flag. They are cleared when a node becomes the leader.
        /// </summary>
        private readonly Dictionary<string, FollowerProgress> _progress =
            new Dictionary<string, FollowerProgress>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Not committed proposals of the local leader by index of the log.
        /// </summary>
        private readonly Dictionary<long, ProposalWaiter> _waiters = new Dictionary<long, ProposalWaiter>();

        /// <summary>
        /// Effective voters of the cluster. The configuration is applied when an entry is appended to
        /// the log, not when it is committed.
        /// </summary>
        private List<string> _voters = new List<string>();

        /// <summary>
        /// Time when the local node last got contact with a leader.
        /// </summary>
        private DateTime _lastLeaderContactUtc = DateTime.MinValue;

        /// <summary>
        /// Time when a follower starts an election.
        /// </summary>
        private DateTime _electionDeadlineUtc = DateTime.MaxValue;

        public RaftNode(ClusterDependencies dependencies)
        {
            ArgumentNullException.ThrowIfNull(dependencies);

            _settings = dependencies.Settings;
            _localDb = dependencies.LocalDb;
            _log = dependencies.Log;
            _stateMachine = dependencies.StateMachine;
            _membership = dependencies.Membership;
            _transport = dependencies.Transport;
            _logger = dependencies.Logger;
        }

        /// <summary>
        /// Current role of the node.
        /// </summary>
        public RaftRole Role
        {
            get
            {
                lock (_sync)
                {
                    return _role;
                }
            }
        }

        /// <summary>
        /// Current term of the node.
        /// </summary>
        public long Term
        {
            get
            {
                lock (_sync)
                {
                    return _state?.CurrentTerm ?? 0;
                }
            }
        }

        /// <summary>
        /// Name of the current leader. It can be null when the leader is not known.
        /// </summary>
        public string LeaderName
        {
            get
            {
                lock (_sync)
                {
                    return _leaderName;
                }
            }
        }

        /// <summary>
        /// Index of the last entry of the log applied to the cluster state machine.
        /// </summary>
        public long AppliedIndex
        {
            get
            {
                lock (_sync)
                {
                    return _lastApplied;
                }
            }
        }

        /// <summary>
        /// True when the log has entries which are not committed yet.
        /// </summary>
        public bool HasUncommittedEntries
        {
            get
            {
                lock (_sync)
                {
                    return _state != null && _log.LastIndex > _commitIndex;
                }
            }
        }

        /// <summary>
        /// Effective voters of the cluster.
        /// </summary>
        public IReadOnlyList<string> Voters
        {
            get
            {
                lock (_sync)
                {
                    return _voters.ToList();
                }
            }
        }

        /// <summary>
        /// Loads the persistent state, restores the state machine and returns a node to the follower
        /// state with the election timer.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                // The persistent state has to be loaded before the log, because bootstrap and
                // voter refresh below read _state.Voters.
                _state = _localDb.Load();
                _log.Load();

                if (_log.Snapshot != null)
                {
                    _stateMachine.Restore(_log.Snapshot);
                    // The snapshot holds only committed, applied entries, so both indexes start at
                    // its index and nothing below it is applied again.
                    _commitIndex = _lastApplied = _log.SnapshotIndex;
                }

                // The bootstrap voters are persisted before the refresh, which prefers a
                // configuration entry from the log over the stored list.
                BootstrapVotersLocked();
                Persist();
                RefreshVotersLocked();

                _membership.SetIdentity(_state.NodeId, _state.ClusterId);
                ResetElectionDeadline(DateTime.UtcNow);

                _logger.Info($"Cluster node {_settings.NodeName} started: term {_state.CurrentTerm}, " +
                             $"log {_log.SnapshotIndex}..{_log.LastIndex}, voters [{string.Join(", ", _voters)}]");
            }
        }

        /// <summary>
        /// Runs one step of the scheduler: the election timer of a follower, the quorum check of the
        /// leader, replication requests, and application of committed entries.
        /// </summary>
        public async Task TickAsync(CancellationToken cancellationToken)
        {
            DateTime now = DateTime.UtcNow;
            bool shouldElect;
            List<Action> sends;

            lock (_sync)
            {
                if (_state == null)
                {
                    return;
                }

                if (_role == RaftRole.Leader)
                {
                    CheckQuorumLocked(now);
                }

                sends = _role == RaftRole.Leader ? PrepareReplicationLocked(now, cancellationToken) : new List<Action>();

                // Only a voter allowed to lead starts elections. A node that is not a voter, or
                // that has CanLead turned off, never changes the term on its own.
                shouldElect = _role != RaftRole.Leader && _settings.CanLead && IsVoterLocked(_settings.NodeName) &&
                              now >= _electionDeadlineUtc;
            }

            // The sends are started outside the lock; each one returns at its first await and
            // takes the lock again only to handle its response.
            foreach (Action send in sends)
            {
                send();
            }

            if (shouldElect)
            {
                await RunElectionAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Proposes a change of the cluster state and waits until it is committed in the quorum.
        /// </summary>
        /// <returns>Result of the change, or an error when this node is not the leader and the caller
        /// has to retry it on the leader.</returns>
        public async Task<ClusterCommandResult> ProposeAsync(ClusterCommand command,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(command);

            long index;
            ProposalWaiter waiter;

            // Every path below reads _state, which stays null until Start runs; before that the
            // node answers as a non-leader and the caller is told to retry elsewhere.
            lock (_sync)
            {
                if (_state == null || _role != RaftRole.Leader)
                {
                    return ClusterCommandResult.Fail("This node is not the cluster leader", true);
                }

                // Only one configuration change may be uncommitted at a time. Voters take effect
                // as soon as the entry is appended, so two overlapping changes could leave two
                // quorums that do not intersect.
                if (IsConfigCommand(command) && _configIndex > _commitIndex)
                {
                    return ClusterCommandResult.Fail("Another voter change is not committed yet", false);
                }

                RaftLogEntry entry = AppendLocalLocked(command);
                index = entry.Index;
                // The term is kept so a later apply at the same index can tell whether this entry
                // survived or was replaced by another leader's entry.
                waiter = new ProposalWaiter(entry.Term);

                _waiters[index] = waiter;

                // A single member cluster commits an entry without any acknowledgement.
                AdvanceCommitLocked();
            }

            try
            {
                return await waiter.Completion.WaitAsync(_settings.ProposalTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                lock (_sync)
                {
                    // Without this removal the waiter would stay in the dictionary until its index
                    // is applied or leadership is lost.
                    _waiters.Remove(index);
                }

                // The result is unknown: the change can be committed later or reverted.
                return ClusterCommandResult.Fail($"Cluster change {index} is not committed in time", true);
            }
        }

        /// <summary>
        /// Waits until the local cluster state machine applies the entry with the given index.
        /// </summary>
        public async Task<bool> WaitForAppliedAsync(long index, CancellationToken cancellationToken)
        {
            // The deadline uses ProposalTimeout rather than a separate setting, so a caller waits
            // at most about as long as a proposal itself.
            DateTime deadline = DateTime.UtcNow + _settings.ProposalTimeout;

            while (AppliedIndex < index)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                await Task.Delay(AppliedPollInterval, cancellationToken).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Returns a snapshot of the cluster state for diagnostics.
        /// </summary>
        public ClusterStateView GetState()
        {
            var view = new ClusterStateView
            {
                Enabled = true,
                ClusterName = _settings.ClusterName,
                NodeName = _settings.NodeName,
                Nodes = _membership.GetMembers().ToList()
            };

            lock (_sync)
            {
                view.ClusterId = _state?.ClusterId;
                view.NodeId = _state?.NodeId;
                view.Role = _role;
                view.Term = _state?.CurrentTerm ?? 0;
                view.LeaderName = _leaderName;
                view.Voters = _voters.ToList();
                view.Quorum = QuorumLocked;
                view.LastLogIndex = _state == null ? 0 : _log.LastIndex;
                view.CommitIndex = _commitIndex;
                view.AppliedIndex = _lastApplied;
            }

            return view;
        }

        /// <summary>
        /// Size of the quorum of the voters.
        /// </summary>
        private int QuorumLocked => _voters.Count / 2 + 1;

        /// <summary>
        /// Chooses the initial voters of the node. Voters of a node which is already bootstrapped are
        /// taken from the server state, a bootstrapped node ignores the configuration setting.
        /// </summary>
        private void BootstrapVotersLocked()
        {
            IReadOnlyList<string> initial = _settings.InitialMasterNodes;

            // Once a node is bootstrapped, its stored voters win. Changing InitialMasterNodes
            // later only produces a warning.
            if (_state.Voters.Count > 0)
            {
                if (initial.Count > 0 && !SameNames(initial, _state.Voters))
                {
                    _logger.Warn("Cluster:InitialMasterNodes is ignored: the node is already bootstrapped with " +
                                 $"voters [{string.Join(", ", _state.Voters)}]");
                }

                return;
            }

            if (initial.Count > 0)
            {
                _state.Voters = initial.ToList();
                return;
            }

            // A node that can lead, has no stored voters and has no initial list forms a
            // single-voter cluster on its own.
            if (_settings.CanLead)
            {
                _state.Voters = new List<string> { _settings.NodeName };
            }

            // A detached node keeps the empty configuration, its identity is taken from the cluster.
        }

        /// <summary>
        /// Recalculates the effective voters from the log: the configuration entry can be not
        /// committed (for example after the failover) but it is already applied.
        /// </summary>
        private void RefreshVotersLocked()
        {
            // An empty voter list from the log falls back to the stored voters, so the node never
            // ends up with an empty configuration while it still has a stored one.
            if (_log.TryFindVoters(out List<string> voters, out long configIndex) && voters.Count > 0)
            {
                _voters = voters;
                _configIndex = configIndex;
            }
            else
            {
                _voters = _state.Voters.ToList();
                _configIndex = 0;
            }
        }

        /// <summary>
        /// Appends a new entry of the log with the current term, recalculates the effective voters
        /// when the entry changes the configuration.
        /// </summary>
        private RaftLogEntry AppendLocalLocked(ClusterCommand command)
        {
            var entry = new RaftLogEntry
            {
                Index = _log.LastIndex + 1,
                Term = _state.CurrentTerm,
                Command = command
            };

            _log.Append(new[] { entry });

            if (IsConfigCommand(command))
            {
                RefreshVotersLocked();
            }

            return entry;
        }

        /// <summary>
        /// Advances the commit index: an entry is committed when it is stored in the quorum and it is
        /// created in the local current term. Entries of the previous terms are committed together
        /// with it.
        /// </summary>
        private void AdvanceCommitLocked()
        {
            // The scan goes from the newest index down and stops at the first index whose term
            // differs from the current one, because only current-term entries are counted by
            // replicas. Committing one of them commits every earlier index with it.
            for (long index = _log.LastIndex; index > _commitIndex; index--)
            {
                if (_log.TermAt(index) != _state.CurrentTerm)
                {
                    break;
                }

                int stored = 0;

                foreach (string name in _voters)
                {
                    // The leader counts itself as holding every entry it has appended. A follower
                    // counts only when its MatchIndex has reached the index.
                    if (IsSelfName(name))
                    {
                        stored++;
                    }
                    else if (_progress.TryGetValue(name, out FollowerProgress progress) &&
                             progress.MatchIndex >= index)
                    {
                        stored++;
                    }
                }

                if (stored >= QuorumLocked)
                {
                    _commitIndex = index;
                    ApplyCommittedLocked();
                    break;
                }
            }
        }

        /// <summary>
        /// Applies the committed entries to the cluster state machine one by one and after that tries
        /// to compact the log.
        /// </summary>
        private void ApplyCommittedLocked()
        {
            while (_lastApplied < _commitIndex)
            {
                RaftLogEntry entry = _log.Get(_lastApplied + 1);
                // A missing entry stops the loop, and _lastApplied stays behind _commitIndex until
                // the entry arrives.
                if (entry == null)
                {
                    break;
                }

                _stateMachine.Apply(entry);
                _lastApplied = entry.Index;

                CompleteWaiterLocked(entry);
            }

            // A leader finishes its work after a committed change that removes the local node from
            // the voters.
            if (_role == RaftRole.Leader && !IsVoterLocked(_settings.NodeName) && _configIndex <= _commitIndex)
            {
                _logger.Info($"Cluster node {_settings.NodeName} is not a voter any more, steps down");
                BecomeFollowerLocked();
            }

            CompactLocked();
        }

        /// <summary>
        /// Compacts the applied part of the log when there are enough applied entries: the state machine
        /// keeps the result, a lagging follower gets the snapshot instead of the removed entries.
        /// </summary>
        private void CompactLocked()
        {
            // Compaction runs only after SnapshotThreshold entries have been applied since the
            // last snapshot. For example, with a threshold of 1000 and a snapshot at 5000, it runs
            // once 6000 is applied.
            if (_lastApplied - _log.SnapshotIndex < _settings.SnapshotThreshold)
            {
                return;
            }

            _log.Compact(new RaftSnapshot
            {
                Index = _lastApplied,
                Term = _log.TermAt(_lastApplied),
                State = _stateMachine.State
            });
        }

        /// <summary>
        /// Completes a local proposal when the entry at its index is applied, and reports a commit
        /// conflict when a new leader replaced the entry with another one.
        /// </summary>
        private void CompleteWaiterLocked(RaftLogEntry entry)
        {
            if (!_waiters.Remove(entry.Index, out ProposalWaiter waiter))
            {
                return;
            }

            // The same index with a different term means the proposed entry was overwritten. The
            // caller is told to retry because its own change was not applied.
            waiter.Complete(entry.Term == waiter.Term
                ? ClusterCommandResult.Ok(entry.Index)
                : ClusterCommandResult.Fail("The change was replaced by another leader", true));
        }

        /// <summary>
        /// Completes all pending proposals with an error after the node lost the leadership.
        /// </summary>
        private void FailWaitersLocked(string error)
        {
            foreach (ProposalWaiter waiter in _waiters.Values)
            {
                waiter.Complete(ClusterCommandResult.Fail(error, true));
            }

            _waiters.Clear();
        }

        /// <summary>
        /// Switches a node to the follower state when it sees a higher term. The vote of the old term
        /// is dropped together with the claims about the role in the old term.
        /// </summary>
        private void StepDown(long term)
        {
            lock (_sync)
            {
                // The term is checked under the lock because callers decide to step down from a
                // response received outside the lock.
                if (term > _state.CurrentTerm)
                {
                    StepDownLocked(term);
                }
            }
        }

        private void StepDownLocked(long term)
        {
            if (term > _state.CurrentTerm)
            {
                // The vote is cleared together with the term, so the node can vote once in the new
                // term.
                _state.CurrentTerm = term;
                _state.VotedFor = null;
                _leaderName = null;
                Persist();
            }

            BecomeFollowerLocked();
        }

        private void BecomeFollowerLocked()
        {
            if (_role != RaftRole.Follower)
            {
                _logger.Info($"Cluster node {_settings.NodeName} becomes a follower, term {_state.CurrentTerm}");
            }

            if (_role == RaftRole.Leader)
            {
                _leaderName = null;
                FailWaitersLocked("Cluster leadership is lost, the result of the change is unknown");
            }

            _role = RaftRole.Follower;
            ResetElectionDeadline(DateTime.UtcNow);
        }

        private void ResetElectionDeadline(DateTime now)
        {
            // A random point between the minimum and maximum timeout spreads candidates apart. For
            // example, a range of 150 to 300 ms gives a deadline 150 plus 0 to 150 ms from now.
            double range = (_settings.ElectionTimeoutMax - _settings.ElectionTimeoutMin).TotalMilliseconds;
            TimeSpan timeout = _settings.ElectionTimeoutMin +
                               TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * range);

            _electionDeadlineUtc = now + timeout;
        }

        private void Persist()
        {
            _localDb.Save(_state);
        }

        private bool IsVoterLocked(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   _voters.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private bool IsSelfName(string name)
        {
            return string.Equals(name, _settings.NodeName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsConfigCommand(ClusterCommand command)
        {
            return command?.Type == ClusterCommandType.Bootstrap || command?.Type == ClusterCommandType.SetVoters;
        }

        private static bool SameNames(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right)
        {
            return left.Count == right.Count &&
                   new HashSet<string>(left, StringComparer.OrdinalIgnoreCase).SetEquals(right);
        }

        /// <summary>
        /// Pending proposal of the local leader which is completed when its entry is applied.
        /// </summary>
        private sealed class ProposalWaiter
        {
            /// <summary>
            /// Continuations run asynchronously so that completing the source under _sync does not
            /// run the caller's code while the lock is held.
            /// </summary>
            private readonly TaskCompletionSource<ClusterCommandResult> _completion =
                new TaskCompletionSource<ClusterCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            public ProposalWaiter(long term)
            {
                Term = term;
            }

            /// <summary>
            /// Term of the proposed entry.
            /// </summary>
            public long Term { get; }

            public Task<ClusterCommandResult> Completion => _completion.Task;

            public void Complete(ClusterCommandResult result)
            {
                _completion.TrySetResult(result);
            }
        }
    }
}
