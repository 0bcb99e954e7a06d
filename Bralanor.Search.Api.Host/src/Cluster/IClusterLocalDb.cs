/*
 * Loads and saves this node's local cluster state as one whole object.
 */
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster;

public interface IClusterLocalDb
{
    ClusterLocalState Load();

    void Save(ClusterLocalState state);
}
