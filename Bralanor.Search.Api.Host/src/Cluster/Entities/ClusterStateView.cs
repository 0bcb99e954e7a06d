/*
 * One node's view of the cluster: its own identity and Raft role and term, the leader and voters
 * it knows of, how far its log is written, committed and applied, and the members with their
 * last-seen time and liveness.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Состояние кластера глазами узла: кто лидер, кто голосует и как далеко продвинут журнал.</summary>
public sealed class ClusterStateView
{
	public bool Enabled { get; set; }

	public string ClusterName { get; set; }

	public string ClusterId { get; set; }

	public string NodeName { get; set; }

	public string NodeId { get; set; }

	public RaftRole Role { get; set; }

	public long Term { get; set; }

	public string LeaderName { get; set; }

	public List<string> Voters { get; set; }

	public long LastLogIndex { get; set; }

	public long CommitIndex { get; set; }

	public long AppliedIndex { get; set; }

	/// <summary>
	/// The quorum is stored as it is set; this type does not derive it from Voters.
	/// </summary>
	public int Quorum { get; set; }

	public List<ClusterMember> Nodes { get; set; }
}

public sealed class ClusterMember
{
	public ClusterNodeInfo Node { get; set; }

	public DateTime LastSeenUtc { get; set; }

	public bool IsAlive { get; set; }
}
