/*
 * Pairs a log position and the term it was written in with its cluster command.
 */
using System;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Запись журнала Raft.</summary>
public sealed class RaftLogEntry
{
	public long Index { get; set; }

	public long Term { get; set; }

	public ClusterCommand Command { get; set; }
}
