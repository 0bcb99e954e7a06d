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
        /// Handles a vote request of a voter: a pre-vote or a real vote. A node votes only when the
        /// candidate name is in its voters, the log of the candidate is at least as up to date as the
        /// local one.
        /// </summary>
        public VoteResponse HandleVote(VoteRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            DateTime now = DateTime.UtcNow;

            lock (_sync)
            {
                // A request from a node outside the local voters, or with a stale term, is refused
                // and told the local term.
                long termLocked = _state.CurrentTerm;

                if (!IsVoterLocked(request.CandidateName) || request.Term < termLocked)
                {
                    return new VoteResponse { Term = termLocked, Granted = false };
                }

                // A voter counts the contact with a leader: it does not start an election and does not
                // vote while the current leader is alive (leader stickiness).
                bool hasLeaderContact = _role == RaftRole.Leader ||
                                        now - _lastLeaderContactUtc < _settings.ElectionTimeoutMin;

                if (request.IsPreVote)
                {
                    // A pre-vote changes no state: no term, no vote and no timer reset. It only
                    // predicts whether the real vote could win.
                    bool granted = request.Term > termLocked && !hasLeaderContact && IsLogUpToDateLocked(request);
                    return new VoteResponse { Term = termLocked, Granted = granted };
                }

                if (hasLeaderContact && request.Term > termLocked)
                {
                    return new VoteResponse { Term = termLocked, Granted = false };
                }

                if (request.Term > termLocked)
                {
                    // A higher term is adopted before voting, which clears VotedFor, so the check
                    // below compares against the new term's vote.
                    StepDownLocked(request.Term);
                }

                bool canVote = IsLogUpToDateLocked(request) &&
                               (_state.VotedFor == null ||
                                string.Equals(_state.VotedFor, request.CandidateName, StringComparison.OrdinalIgnoreCase));

                if (canVote)
                {
                    // The vote is persisted before the reply, so after a restart the node cannot
                    // vote for a second candidate in the same term.
                    _state.VotedFor = request.CandidateName;
                    Persist();
                    ResetElectionDeadline(now);
                }

                return new VoteResponse { Term = _state.CurrentTerm, Granted = canVote };
            }
        }

        /// <summary>
        /// Runs an election: the pre-vote round in the same term, and only then increments the term,
        /// votes for itself and asks the other voters for votes.
        /// </summary>
        private async Task RunElectionAsync(CancellationToken cancellationToken)
        {
            // The flag prevents two overlapping rounds when ticks arrive while a round is still
            // waiting for votes.
            if (Interlocked.Exchange(ref _electing, 1) == 1)
            {
                return;
            }

            try
            {
                long nextTerm;

                lock (_sync)
                {
                    ResetElectionDeadline(DateTime.UtcNow);
                    nextTerm = _state.CurrentTerm + 1;
                }

                // The pre-vote does not increment the term of the local node: a node which cannot
                // reach the quorum must not drive the term of the cluster.
                bool preVoteGranted = await RequestVotesAsync(nextTerm, true, cancellationToken).ConfigureAwait(false);
                if (!preVoteGranted)
                {
                    return;
                }

                // State may have changed while the pre-vote ran: a leader may have been found, or
                // a higher term adopted. In either case the candidacy is abandoned.
                if (!BecomeCandidate(nextTerm))
                {
                    return;
                }

                bool won = await RequestVotesAsync(nextTerm, false, cancellationToken).ConfigureAwait(false);

                lock (_sync)
                {
                    // The win counts only if no step-down or newer term happened during the vote
                    // round.
                    if (won && _role == RaftRole.Candidate && _state.CurrentTerm == nextTerm)
                    {
                        BecomeLeaderLocked();
                    }
                }
            }
            finally
            {
                Volatile.Write(ref _electing, 0);
            }
        }

        /// <summary>
        /// Switches a node to the candidate state in the new term and answers the local vote for
        /// itself. The method returns false when the situation has changed while the pre-vote round
        /// was running.
        /// </summary>
        private bool BecomeCandidate(long term)
        {
            DateTime now = DateTime.UtcNow;

            lock (_sync)
            {
                // Leader contact within the minimum timeout means some leader has spoken in the
                // meantime, so the node does not start a term.
                bool hasLeaderContact = now - _lastLeaderContactUtc < _settings.ElectionTimeoutMin;

                if (_role == RaftRole.Leader || _state.CurrentTerm >= term || hasLeaderContact)
                {
                    return false;
                }

                _state.CurrentTerm = term;
                _state.VotedFor = _settings.NodeName;
                _role = RaftRole.Candidate;
                _leaderName = null;
                Persist();

                ResetElectionDeadline(now);
            }

            _logger.Info($"Cluster node {_settings.NodeName} starts an election, term {term}");
            return true;
        }

        /// <summary>
        /// Sends the vote requests to the voters with known addresses and returns true when the
        /// quorum of the voters votes for the request (the local vote is always positive).
        /// </summary>
        private async Task<bool> RequestVotesAsync(long term, bool isPreVote, CancellationToken cancellationToken)
        {
            VoteRequest request;
            List<(string Name, string Address)> targets;
            int quorum;

            lock (_sync)
            {
                request = new VoteRequest
                {
                    Term = term,
                    CandidateName = _settings.NodeName,
                    LastLogIndex = _log.LastIndex,
                    LastLogTerm = _log.LastTerm,
                    IsPreVote = isPreVote
                };

                quorum = QuorumLocked;

                targets = _voters.Where(x => !IsSelfName(x))
                    .Select(x => (Name: x, Address: ResolveAddressLocked(x)))
                    .Where(x => x.Address != null)
                    .ToList();
            }

            // The local vote starts the count at 1, so a single voter wins at once. With no
            // reachable peers, the round resolves to whether 1 already meets the quorum.
            var round = new VoteRound(quorum, granted: 1, pending: targets.Count);

            foreach ((string name, string address) in targets)
            {
                // Requests run in parallel. The round resolves as soon as the quorum is reached or
                // no pending votes remain.
                _ = AskVoteAsync(name, address, request, round, cancellationToken);
            }

            return await round.Completion.ConfigureAwait(false);
        }

        private async Task AskVoteAsync(string name, string address, VoteRequest request, VoteRound round,
            CancellationToken cancellationToken)
        {
            bool granted = false;

            try
            {
                VoteResponse response = await _transport
                    .SendAsync<VoteRequest, VoteResponse>(address, "/api/v1/cluster/internal/vote", request,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (response != null)
                {
                    // Only real votes make the node step down. A pre-vote reply with a higher term
                    // does not change the local term.
                    if (!request.IsPreVote && response.Term > request.Term)
                    {
                        StepDown(response.Term);
                    }

                    granted = response.Granted;
                }
            }
            catch (OperationCanceledException)
            {
                // The round is completed with the negative result.
            }
            catch (Exception ex)
            {
                _logger.Error($"Cluster vote request to {name} failed", ex);
            }
            finally
            {
                // Every path reports exactly once, including failures, so the pending count always
                // reaches zero and the round always resolves.
                round.Report(granted);
            }
        }

        private void BecomeLeaderLocked()
        {
            DateTime now = DateTime.UtcNow;

            _role = RaftRole.Leader;
            _leaderName = _settings.NodeName;
            _leaderSinceUtc = now;
            // Progress from a previous leadership is discarded. Followers are recreated
            // optimistically at LastIndex + 1 and corrected through mismatches.
            _progress.Clear();

            // The first leader of a new cluster creates the cluster identity, and followers adopt
            // it from its requests.
            if (string.IsNullOrEmpty(_state.ClusterId))
            {
                _state.ClusterId = Guid.NewGuid().ToString("N");
                Persist();

                _membership.SetClusterId(_state.ClusterId);
            }

            _logger.Info($"Cluster node {_settings.NodeName} is the leader, term {_state.CurrentTerm}");

            bool hasBootstrap = !string.IsNullOrEmpty(_stateMachine.State.ClusterId) || HasBootstrapEntryLocked();

            ClusterCommand command;

            if (!hasBootstrap)
            {
                // The first entry of the cluster log has to be the bootstrap of the configuration.
                command = new ClusterCommand
                {
                    Type = ClusterCommandType.Bootstrap,
                    ClusterId = _state.ClusterId,
                    Voters = _voters.ToList()
                };
            }
            else
            {
                // The leader commits entries of the previous terms by an entry of the current term.
                command = new ClusterCommand { Type = ClusterCommandType.NoOp };
            }

            AppendLocalLocked(command);
            // In a single-voter cluster this commits the new entry and every earlier entry right
            // away.
            AdvanceCommitLocked();
        }

        /// <summary>
        /// Checks that a bootstrap entry is in the log above the snapshot.
        /// </summary>
        private bool HasBootstrapEntryLocked()
        {
            for (long index = _log.LastIndex; index > _log.SnapshotIndex; index--)
            {
                if (_log.Get(index)?.Command?.Type == ClusterCommandType.Bootstrap)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leader steps down when it lost contact with the quorum for the whole election timeout: a
        /// disconnected leader must not accept the proposals which it will not be able to commit.
        /// </summary>
        private void CheckQuorumLocked(DateTime now)
        {
            // The quorum check is skipped for the first ElectionTimeoutMax after winning, so
            // followers have time to answer.
            TimeSpan leaseTimeout = _settings.ElectionTimeoutMax;

            if (now - _leaderSinceUtc < leaseTimeout)
            {
                return;
            }

            int reachable = 0;

            foreach (string name in _voters)
            {
                if (IsSelfName(name))
                {
                    reachable++;
                }
                else if (_progress.TryGetValue(name, out FollowerProgress progress) &&
                         now - progress.LastAckUtc < leaseTimeout)
                {
                    reachable++;
                }
            }

            if (reachable >= QuorumLocked)
            {
                return;
            }

            _logger.Warn(
                $"Cluster leader {_settings.NodeName} lost the quorum ({reachable} of {QuorumLocked}), steps down");
            BecomeFollowerLocked();
        }

        /// <summary>
        /// The log of the candidate is at least as up to date as the local one when it has a higher
        /// last term, or the same last term and at least the same last index.
        /// </summary>
        private bool IsLogUpToDateLocked(VoteRequest request)
        {
            // The comparison uses the last term first and the length second. For example, a log
            // ending at term 5 index 10 is more up to date than one ending at term 4 index 20.
            return request.LastLogTerm > _log.LastTerm ||
                   (request.LastLogTerm == _log.LastTerm && request.LastLogIndex >= _log.LastIndex);
        }

        /// <summary>
        /// One round of a vote: it resolves in favour of the candidate when the quorum granted the
        /// votes, and against the candidate when there are not enough possible votes.
        /// </summary>
        private sealed class VoteRound
        {
            private readonly int _quorum;
            private int _granted;
            private int _pending;
            private readonly TaskCompletionSource<bool> _completion =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public VoteRound(int quorum, int granted, int pending)
            {
                _quorum = quorum;
                _granted = granted;
                _pending = pending;

                if (_granted >= _quorum)
                {
                    _completion.TrySetResult(true);
                }
                else if (_pending == 0)
                {
                    _completion.TrySetResult(false);
                }
            }

            public Task<bool> Completion => _completion.Task;

            public void Report(bool granted)
            {
                // Once one of the two results is set, TrySetResult makes later reports have no
                // effect.
                if (granted && Interlocked.Increment(ref _granted) >= _quorum)
                {
                    _completion.TrySetResult(true);
                }

                // When the last vote arrives, the round resolves with the final count, whether
                // that is a win or a loss.
                if (Interlocked.Decrement(ref _pending) == 0)
                {
                    _completion.TrySetResult(Volatile.Read(ref _granted) >= _quorum);
                }
            }
        }
    }
}
