/*
 * Holds a status code together with a response body kept as JSON text.
 */
namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class ClusterSearchResponse
{
	public int StatusCode { get; set; }

	public string Json { get; set; }
}
