/*
 * Tracks peer nodes by name and describes this node to them. Entries sit in a concurrent
 * dictionary keyed by node name without regard to case, and each carries the time the peer was
 * last confirmed. Liveness is computed on every read by comparing that time with NodeTimeout.
 * TryAccept records a confirmed peer and refreshes its time, while Learn only adds names not yet
 * known. The node and cluster ids stay empty until SetIdentity or SetClusterId sets them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed class ClusterMembership : IClusterMembership
    {
        private readonly ClusterSettings _settings;
        private readonly string _version;
        private readonly ConcurrentDictionary<string, MemberEntry> _members =
            new ConcurrentDictionary<string, MemberEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These fields are volatile so that threads building Self or validating peers read the
        /// latest identity.
        /// </summary>
        private volatile string _nodeId;
        private volatile string _clusterId;

        public ClusterMembership(ClusterSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            _settings = settings;
            _version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        }

        public ClusterNodeInfo Self
        {
            get
            {
                // A new object is built on every read, so identity changes do not reach copies
                // already handed out.
                return new ClusterNodeInfo
                {
                    NodeId = _nodeId,
                    NodeName = _settings.NodeName,
                    ClusterName = _settings.ClusterName,
                    ClusterId = _clusterId,
                    Address = _settings.PublishAddress,
                    Roles = _settings.Roles,
                    ProtocolVersion = ClusterProtocol.Version,
                    Version = _version
                };
            }
        }

        public void SetIdentity(string nodeId, string clusterId)
        {
            _nodeId = nodeId;
            _clusterId = clusterId;
        }

        public void SetClusterId(string clusterId)
        {
            _clusterId = clusterId;
        }

        public bool IsSelf(ClusterNodeInfo node)
        {
            return node != null && string.Equals(node.NodeId, _nodeId, StringComparison.Ordinal);
        }

        public bool TryAccept(ClusterNodeInfo node, out string reason)
        {
            reason = Validate(node);
            if (reason != null)
                return false;

            var now = DateTime.UtcNow;
            // A name clash is refused only while the other owner is still alive. With a
            // NodeTimeout of 30 seconds, a node 'a' with another id seen 10 seconds ago blocks the
            // newcomer, but after 30 seconds the newcomer replaces it.
            if (_members.TryGetValue(node.NodeName, out var existing) &&
                !string.Equals(existing.Node.NodeId, node.NodeId, StringComparison.Ordinal) &&
                now - existing.LastSeenUtc < _settings.NodeTimeout)
            {
                reason = "Node name '" + node.NodeName + "' is used by another alive node";
                return false;
            }

            // Overwrites any entry under this name and stamps it with the current time, which
            // makes the member alive.
            _members[node.NodeName] = new MemberEntry(node, now);
            return true;
        }

        public void Learn(ClusterNodeInfo node)
        {
            if (Validate(node) != null)
                return;

            // TryAdd never replaces an existing entry, and the MinValue time marks the learned
            // node as not alive until TryAccept records it.
            _members.TryAdd(node.NodeName, new MemberEntry(node, DateTime.MinValue));
        }

        public ClusterMember Find(string nodeName)
        {
            if (string.IsNullOrEmpty(nodeName))
                return null;

            if (!_members.TryGetValue(nodeName, out var entry))
                return null;

            return ToMember(entry, DateTime.UtcNow);
        }

        public IReadOnlyList<ClusterMember> GetMembers()
        {
            var now = DateTime.UtcNow;
            // Sorting by name gives callers a stable order, and every entry is judged against the
            // same moment.
            return _members.Values
                .OrderBy(x => x.Node.NodeName, StringComparer.OrdinalIgnoreCase)
                .Select(x => ToMember(x, now))
                .ToList();
        }

        public bool Remove(string nodeName)
        {
            if (string.IsNullOrEmpty(nodeName))
                return false;

            return _members.TryRemove(nodeName, out _);
        }

        private string Validate(ClusterNodeInfo node)
        {
            // The checks run in order and the first failure is returned as the reason; null means
            // the node is acceptable.
            if (string.IsNullOrEmpty(node?.NodeName) || string.IsNullOrEmpty(node.Address))
                return "Node name or address is empty";

            if (node.ProtocolVersion != ClusterProtocol.Version)
                return $"Protocol version {node.ProtocolVersion} is not supported, expected {ClusterProtocol.Version}";

            if (!string.Equals(node.ClusterName, _settings.ClusterName, StringComparison.Ordinal))
                return $"Cluster name '{node.ClusterName}' differs from '{_settings.ClusterName}'";

            var clusterId = _clusterId;
            // Cluster ids are compared only when both sides have one, so a node without a cluster
            // id still passes.
            if (!string.IsNullOrEmpty(clusterId) && !string.IsNullOrEmpty(node.ClusterId) &&
                !string.Equals(clusterId, node.ClusterId, StringComparison.Ordinal))
                return $"Cluster id '{node.ClusterId}' differs from '{clusterId}'";

            if (IsSelf(node))
                return "The node is this node";

            // A peer that uses this node's name is refused even with a different id. The names are
            // compared without case, like the dictionary keys.
            if (string.Equals(node.NodeName, _settings.NodeName, StringComparison.OrdinalIgnoreCase))
                return "Node name '" + node.NodeName + "' is the name of this node";

            return null;
        }

        private ClusterMember ToMember(MemberEntry entry, DateTime now)
        {
            return new ClusterMember
            {
                Node = entry.Node,
                LastSeenUtc = entry.LastSeenUtc,
                IsAlive = now - entry.LastSeenUtc < _settings.NodeTimeout
            };
        }

        private sealed class MemberEntry
        {
            public MemberEntry(ClusterNodeInfo node, DateTime lastSeenUtc)
            {
                Node = node;
                LastSeenUtc = lastSeenUtc;
            }

            public ClusterNodeInfo Node { get; }

            public DateTime LastSeenUtc { get; }
        }
    }
}
