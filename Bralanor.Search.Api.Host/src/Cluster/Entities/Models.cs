using System;
using System.Collections.Generic;
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>
/// Состояние кластера: состав узлов и индексы с копиями шардов. Копия состояния у каждого узла,
/// правит его только лидер и только через Raft.
/// </summary>
public sealed class ClusterState
{
	/// <summary>
	/// Raised with each applied change, so nodes can compare how fresh their copies are.
	/// </summary>
	public long Version { get; set; }

	public string ClusterId { get; set; }

	/// <summary>Узлы, чей голос считается при выборах лидера.</summary>
	public List<string> Voters { get; set; } = new();

	public Dictionary<string, ClusterNodeInfo> Nodes { get; set; } = new();

	public Dictionary<string, ClusterIndexInfo> Indexes { get; set; } = new();
}

public sealed class ClusterNodeInfo
{
	public string NodeId { get; set; }

	public string NodeName { get; set; }

	public string ClusterName { get; set; }

	public string ClusterId { get; set; }

	/// <summary>Куда достучаться до узла по его внутреннему API.</summary>
	public string Address { get; set; }

	public NodeRoles Roles { get; set; }

	public int ProtocolVersion { get; set; }

	public string Version { get; set; }
}

public sealed class ClusterIndexInfo
{
	public string Name { get; set; }

	public int ShardCount { get; set; }

	public int Replicas { get; set; }

	public DateTime CreatedUtc { get; set; }

	/// <summary>
	/// One routing entry per shard, each with its primary term and copies.
	/// </summary>
	public List<ShardRouting> Shards { get; set; }
}
