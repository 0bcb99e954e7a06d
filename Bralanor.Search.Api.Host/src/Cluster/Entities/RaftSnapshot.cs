using System;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Снимок состояния: целиком состояние + индекс и терм последней включённой в него записи журнала.</summary>
public sealed class RaftSnapshot
{
	/// <summary>
	/// Log entries up to this index can be replaced by the snapshot.
	/// </summary>
	public long Index { get; set; }

	public long Term { get; set; }

	public ClusterState State { get; set; }
}
