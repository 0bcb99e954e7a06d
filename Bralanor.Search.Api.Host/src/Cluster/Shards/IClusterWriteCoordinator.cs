/*
 * Takes writes for a named index as a whole: indexing a list of documents, or deleting a list of
 * ids. Each call returns one combined write result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

public interface IClusterWriteCoordinator
{
    Task<ClusterWriteResult> IndexAsync(string indexName, List<DocumentData> documents, CancellationToken cancellationToken);

    Task<ClusterWriteResult> DeleteAsync(string indexName, List<string> ids, CancellationToken cancellationToken);
}
