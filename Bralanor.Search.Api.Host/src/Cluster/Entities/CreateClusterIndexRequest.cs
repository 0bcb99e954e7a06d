/*
 * Request to create an index; a null shard or replica count means it was not supplied.
 */
namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class CreateClusterIndexRequest
{
	public string Name { get; set; }

	public int? ShardCount { get; set; }

	public int? Replicas { get; set; }
}
