using System;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Команда кластерного состояния — то, что записывается в журнал Raft и применяется на каждом узле.</summary>
public sealed class ClusterCommand
{
	public ClusterCommandType Type { get; set; }

	public string ClusterId { get; set; }

	public List<string> Voters { get; set; }

	public ClusterNodeInfo Node { get; set; }

	public string NodeName { get; set; }

	public ClusterIndexInfo Index { get; set; }

	public string IndexName { get; set; }

	public int Shard { get; set; }

	/// <summary>Терм примари, при котором отправлена команда.</summary>
	public long PrimaryTerm { get; set; }

	/// <summary>Целевой узел переноса копии.</summary>
	public string TargetNodeName { get; set; }
}

public sealed class ClusterCommandResult
{
	public bool Success { get; set; }

	public string Error { get; set; }

	/// <summary>Лидер недоступен: клиенту стоит прийти на другой узел.</summary>
	public bool LeaderUnavailable { get; set; }

	/// <summary>Индекс записи в журнале.</summary>
	public long Index { get; set; }

	public static ClusterCommandResult Ok(long index) => new() { Success = true, Index = index };

	/// <summary>
	/// Success stays false on failure. leaderUnavailable is opt-in.
	/// </summary>
	public static ClusterCommandResult Fail(string error, bool leaderUnavailable = false) => new() { Error = error, LeaderUnavailable = leaderUnavailable };
}

public sealed class ClusterWriteResult
{
	public bool Success { get; set; }

	public int Count { get; set; }

	/// <summary>Ни одна копия шарда недоступна.</summary>
	public bool ShardUnavailable { get; set; }

	public List<string> Ids { get; set; } = new();

	public List<string> Errors { get; set; } = new();
}
