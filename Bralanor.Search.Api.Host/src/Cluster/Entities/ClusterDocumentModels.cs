/*
 * Request bodies for batches of documents, for id lists to delete, and for id lists to fetch with
 * an optional field selection.
 */
using System.Collections.Generic;
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class ClusterDocumentsRequest
{
	public List<DocumentData> Items { get; set; }
}

public sealed class ClusterDeleteDocumentsRequest
{
	public List<string> Ids { get; set; }
}

public sealed class ClusterGetDocumentsRequest
{
	public List<string> Ids { get; set; }

	public List<string> Fields { get; set; }
}
