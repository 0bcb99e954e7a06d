/*
 * Tracks this node's own identity and the known cluster members. The identity is set by node and
 * cluster id together, or the cluster id alone. Incoming nodes are accepted or refused with an
 * optional reason, learned, and looked up, listed or removed by name.
 */
using System.Collections.Generic;

using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

public interface IClusterMembership
{
    ClusterNodeInfo Self { get; }

    void SetIdentity(string nodeId, string clusterId);

    void SetClusterId(string clusterId);

    bool IsSelf(ClusterNodeInfo node);

    bool TryAccept(ClusterNodeInfo node, out string? reason);

    void Learn(ClusterNodeInfo node);

    ClusterMember? Find(string nodeName);

    IReadOnlyList<ClusterMember> GetMembers();

    bool Remove(string nodeName);
}
