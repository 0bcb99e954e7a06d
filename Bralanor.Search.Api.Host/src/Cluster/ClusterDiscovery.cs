/*
 * Finds peer nodes by sending a handshake that describes this node to a set of candidate
 * addresses. Candidates come from the seed hosts, the known members and the nodes recorded in the
 * cluster state. When asked, every host in the configured or locally detected private IPv4
 * networks is added too. Probes run concurrently under a semaphore, and each accepted reply is
 * passed to membership, which records the peer. The expanded network list is built on first use
 * and then reused for the object's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed class ClusterDiscovery : IClusterDiscovery
    {
        private readonly ClusterSettings _settings;
        private readonly IClusterMembership _membership;
        private readonly IClusterTransport _transport;
        private readonly IClusterStateMachine _stateMachine;
        private readonly ILocalLogger _logger;
        /// <summary>
        /// Holds the host URLs from the network ranges. It is null until the first range scan and
        /// is never rebuilt afterwards, even when the list came out empty.
        /// </summary>
        private IReadOnlyList<string> _rangeAddresses;

        public ClusterDiscovery(ClusterSettings settings, IClusterMembership membership,
            IClusterTransport transport, IClusterStateMachine stateMachine, ILocalLogger logger)
        {
            _settings = settings;
            _membership = membership;
            _transport = transport;
            _stateMachine = stateMachine;
            _logger = logger;
        }

        public async Task DiscoverAsync(bool scanRanges, CancellationToken cancellationToken)
        {
            var addresses = GetAddresses(scanRanges);
            if (addresses.Count == 0)
                return;

            // All probe tasks start at once, but the semaphore lets at most DiscoveryParallelism
            // of them send at the same time. For example, 200 addresses with a parallelism of 16
            // run in about 13 waves.
            using var throttle = new SemaphoreSlim(_settings.DiscoveryParallelism);
            var request = new HandshakeRequest { Node = _membership.Self };
            var tasks = addresses.Select(x => ProbeAsync(x, request, throttle, cancellationToken)).ToList();
            // WhenAll waits for every probe; an exception from any probe, such as a cancellation,
            // is rethrown here after the others finish.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        private HashSet<string> GetAddresses(bool scanRanges)
        {
            // Seeds, members and state nodes go into one case-insensitive set, so an address
            // listed in several sources is probed once.
            var result = new HashSet<string>(_settings.SeedHosts, StringComparer.OrdinalIgnoreCase);

            // already known nodes are probed even out of the network ranges
            var members = _membership.GetMembers();
            foreach (var member in members)
            {
                result.Add(member.Node.Address);
            }

            foreach (var node in _stateMachine.State.Nodes.Values)
            {
                if (!string.IsNullOrEmpty(node.Address))
                    result.Add(node.Address);
            }

            if (scanRanges)
            {
                var alive = new HashSet<string>(
                    members.Where(x => x.IsAlive).Select(x => x.Node.Address),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var address in GetRangeAddresses())
                {
                    if (!alive.Contains(address))
                        result.Add(address);
                }
            }

            // This node's own publish address is removed last, so it is never probed even if a
            // seed, a member or a scanned range contains it.
            result.Remove(_settings.PublishAddress);
            return result;
        }

        private IReadOnlyList<string> GetRangeAddresses()
        {
            if (_rangeAddresses != null)
                return _rangeAddresses;

            var scheme = new Uri(_settings.PublishAddress).Scheme;
            var list = new List<string>();
            // Configured ranges take precedence, and local interface networks are read only when
            // none are configured.
            var sources = _settings.DiscoveryRanges != null && _settings.DiscoveryRanges.Count > 0
                ? (IReadOnlyList<string>)_settings.DiscoveryRanges
                : GetLocalCidrs();
            foreach (var range in sources)
            {
                // Each range gets only what is left of the MaxRangeHosts allowance. With an
                // allowance of 512 and 300 hosts already listed, the next range is expanded with a
                // limit of 212.
                var limit = _settings.MaxRangeHosts - list.Count;
                if (!IpRangeParser.TryExpand(range, limit, out var addresses, out var error))
                {
                    // A range that fails to expand is logged and skipped, and the ranges after it
                    // are still processed.
                    _logger.Warn("Cluster discovery range '" + range + "' is skipped: " + error);
                    continue;
                }

                list.AddRange(addresses.Select(x => $"{scheme}://{x}:{_settings.DiscoveryPort}"));
            }

            _rangeAddresses = list;
            return list;
        }

        private IReadOnlyList<string> GetLocalCidrs()
        {
            var result = new List<string>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Only private IPv4 unicast addresses are kept, so public and IPv6
                        // addresses never lead to a scan.
                        if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                            !IsPrivateIpv4(unicast.Address))
                            continue;

                        var prefix = unicast.PrefixLength;
                        if (prefix <= 0 || prefix > 32)
                            prefix = 24;

                        // a larger subnet is scanned only by the /24 around the address
                        if (prefix < 24)
                            prefix = 24;

                        var cidr = $"{unicast.Address}/{prefix}";
                        if (added.Add(cidr))
                            result.Add(cidr);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the interfaces is logged, and the networks gathered
                // before it are still returned.
                _logger.Warn("Cluster discovery could not read local networks: " + ex.Message);
            }

            if (result.Count > 0)
            {
                _logger.Info("Cluster discovery scans local networks: " + string.Join(", ", result));
            }

            return result;
        }

        private static bool IsPrivateIpv4(IPAddress address)
        {
            var bytes = address.GetAddressBytes();

            if (bytes[0] == 10)
                return true;

            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                return true;

            if (bytes[0] == 192 && bytes[1] == 168)
                return true;

            return false;
        }

        private async Task ProbeAsync(string address, HandshakeRequest request,
            SemaphoreSlim throttle, CancellationToken cancellationToken)
        {
            // The wait sits outside the try block, so a cancelled wait never releases a slot it
            // did not take.
            await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var response = await _transport.SendAsync<HandshakeRequest, HandshakeResponse>(
                    address, "/api/v1/cluster/internal/handshake", request, cancellationToken).ConfigureAwait(false);

                // A missing reply, a reply without a node, or a reply from this node itself is
                // ignored without logging.
                if (response?.Node == null || _membership.IsSelf(response.Node))
                    return;

                if (!response.Accepted)
                {
                    _logger.Warn("Cluster node " + address + " rejected this node: " + response.Reason);
                    return;
                }

                // TryAccept validates the peer again on this side and, if it passes, stores it
                // with a fresh last-seen time.
                if (!_membership.TryAccept(response.Node, out var reason))
                {
                    _logger.Warn("Cluster node " + address + " is not accepted: " + reason);
                }
            }
            finally
            {
                throttle.Release();
            }
        }
    }
}
