/*
 * Runs the cluster node in the background of the host. When clustering is enabled, it starts the
 * raft node and then runs three independent loops until shutdown. One loop drives election ticks,
 * one probes for peers and sometimes scans network ranges, and one reconciles the cluster state
 * and then syncs shards. Each loop logs its own errors and keeps going, and all of them end when
 * the stopping token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Api.Host.Cluster.Shards;
using Bralanor.Search.Core.Common.Interfaces;
using Microsoft.Extensions.Hosting;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed class ClusterHostedService : BackgroundService
    {
        private readonly ClusterSettings _settings;
        private readonly IRaftNode _raftNode;
        private readonly IClusterDiscovery _discovery;
        private readonly IClusterStateService _stateService;
        private readonly IClusterShardManager _shardManager;
        private readonly ILocalLogger _logger;

        public ClusterHostedService(ClusterDependencies dependencies, IRaftNode raftNode,
            IClusterDiscovery discovery, IClusterStateService stateService,
            IClusterShardManager shardManager)
        {
            if (dependencies == null)
                throw new ArgumentNullException(nameof(dependencies));

            _settings = dependencies.Settings;
            _logger = dependencies.Logger;
            _raftNode = raftNode;
            _discovery = discovery;
            _stateService = stateService;
            _shardManager = shardManager;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // With clustering disabled, the service finishes at once and nothing else in it runs.
            if (!_settings.Enabled)
                return;

            // keep the host start-up fast
            await Task.Yield();

            if (string.IsNullOrEmpty(_settings.Secret))
            {
                _logger.Warn("Cluster:Secret is empty: any host that reaches this node can join the cluster");
            }

            try
            {
                // The node must start before any loop runs. A start failure is logged and
                // rethrown, which ends this method before any loop starts.
                _raftNode.Start();
            }
            catch (Exception ex)
            {
                _logger.Error("Cluster node failed to start", ex);
                throw;
            }

            _logger.Info($"Cluster {_settings.ClusterName}: node {_settings.NodeName} at {_settings.PublishAddress}, " +
                         $"roles {_settings.Roles}");

            // The three loops run concurrently, and this await completes only when all of them
            // have stopped.
            await Task.WhenAll(
                RunElectionLoopAsync(stoppingToken),
                RunDiscoveryLoopAsync(stoppingToken),
                RunReconcileLoopAsync(stoppingToken)).ConfigureAwait(false);
        }

        private async Task RunElectionLoopAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Only a cancellation caused by the stopping token ends the loop. Any other
                // exception, including a cancellation from elsewhere, is logged, and the next tick
                // still follows after TickInterval.
                try
                {
                    await _raftNode.TickAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Error("Cluster election step failed", ex);
                }

                if (!await DelayAsync(_settings.TickInterval, stoppingToken).ConfigureAwait(false))
                    break;
            }
        }

        private async Task RunDiscoveryLoopAsync(CancellationToken stoppingToken)
        {
            // MinValue makes the first pass scan the ranges, and later passes scan again only
            // after RangeScanInterval. With a 10 minute scan interval and a 30 second discovery
            // interval, roughly every twentieth pass scans.
            var nextRangeScan = DateTime.MinValue;
            while (!stoppingToken.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                var scanRanges = now >= nextRangeScan;
                if (scanRanges)
                    nextRangeScan = now + _settings.RangeScanInterval;

                try
                {
                    await _discovery.DiscoverAsync(scanRanges, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Error("Cluster discovery failed", ex);
                }

                if (!await DelayAsync(_settings.DiscoveryInterval, stoppingToken).ConfigureAwait(false))
                    break;
            }
        }

        private async Task RunReconcileLoopAsync(CancellationToken stoppingToken)
        {
            // This loop waits before its first run, so housekeeping first happens one
            // ReconcileInterval after start.
            while (await DelayAsync(_settings.ReconcileInterval, stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    // Reconciliation runs before the shard sync, and if it throws, the sync is
                    // skipped for that round.
                    await _stateService.ReconcileAsync(stoppingToken).ConfigureAwait(false);
                    await _shardManager.SyncAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Error("Cluster housekeeping failed", ex);
                }
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the token is cancelled, so each loop can end with
        /// a plain check.
        /// </summary>
        private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken stoppingToken)
        {
            try
            {
                await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}
