namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Перенос копии шарда с одного узла на другой.</summary>
public sealed class MoveShardRequest
{
	/// <summary>
	/// The name of the node that currently holds the copy.
	/// </summary>
	public string From { get; set; }

	/// <summary>
	/// The name of the node that receives the copy.
	/// </summary>
	public string To { get; set; }
}
