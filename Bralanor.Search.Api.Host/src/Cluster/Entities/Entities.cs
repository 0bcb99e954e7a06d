using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Сообщение лидера с хвостом журнала Raft.</summary>
public sealed class HeartbeatRequest
{
	public long Term { get; set; }

	public string LeaderName { get; set; }

	public string ClusterId { get; set; }

	/// <summary>
	/// The follower must hold an entry of PrevLogTerm at this index before it appends Entries.
	/// </summary>
	public long PrevLogIndex { get; set; }

	public long PrevLogTerm { get; set; }

	/// <summary>
	/// Empty or null makes this a plain heartbeat.
	/// </summary>
	public List<RaftLogEntry> Entries { get; set; }

	/// <summary>
	/// The follower commits up to the smaller of this and its own last index.
	/// </summary>
	public long LeaderCommit { get; set; }
}

public sealed class HeartbeatResponse
{
	/// <summary>
	/// A higher term in the reply makes the leader step down.
	/// </summary>
	public long Term { get; set; }

	public bool Success { get; set; }

	/// <summary>В prevLogIndex лежит запись другого терма.</summary>
	public bool LogMismatch { get; set; }

	/// <summary>До какого индекса узел согласен с журналом лидера.</summary>
	public long MatchIndex { get; set; }

	/// <summary>
	/// Where the leader should restart sending after a mismatch.
	/// </summary>
	public long ConflictIndex { get; set; }

	public ClusterNodeInfo Node { get; set; }
}

/// <summary>Рукопожатие узла с кластером.</summary>
public sealed class HandshakeRequest
{
	public ClusterNodeInfo Node { get; set; }
}

public sealed class HandshakeResponse
{
	public bool Accepted { get; set; }

	/// <summary>
	/// Why the node was refused, set when Accepted is false.
	/// </summary>
	public string Reason { get; set; }

	public ClusterNodeInfo Node { get; set; }

	public long Term { get; set; }

	public string LeaderName { get; set; }
}

/// <summary>Лидер шлёт состояние целиком вместо хвоста журнала, если у узла журнал расходится с лидером.</summary>
public sealed class InstallSnapshotRequest
{
	/// <summary>
	/// A term lower than the node's own causes the snapshot to be rejected.
	/// </summary>
	public long Term { get; set; }

	public string LeaderName { get; set; }

	public string ClusterId { get; set; }

	public RaftSnapshot Snapshot { get; set; }
}

public sealed class InstallSnapshotResponse
{
	public long Term { get; set; }

	public bool Success { get; set; }
}
