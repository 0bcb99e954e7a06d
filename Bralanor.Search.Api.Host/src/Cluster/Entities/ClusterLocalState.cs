using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Локальное состояние узла в Raft: текущий терм, голос и состав голосующих.</summary>
public sealed class ClusterLocalState
{
	public string NodeId { get; set; }

	public string ClusterId { get; set; }

	public long CurrentTerm { get; set; }

	/// <summary>
	/// Null means no vote has been cast in the current term.
	/// </summary>
	public string VotedFor { get; set; }

	public List<string> Voters { get; set; }
}
