using System.Threading;
using System.Threading.Tasks;

using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>
/// Both operations route by cluster state; searches gather from every shard, lookups only from the
/// owning shards.
/// </summary>
public interface IClusterSearchCoordinator
{
    /// <summary>
    /// Scatter-gather search across all shards of an index using their
    /// routing from cluster state.
    /// </summary>
    Task<ClusterSearchResponse> SearchAsync(string indexName, SearchDocumentRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves documents by identifier from the owning shards.
    /// </summary>
    Task<ClusterSearchResponse> GetDocumentsAsync(string indexName, ClusterGetDocumentsRequest request, CancellationToken cancellationToken);
}
