using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class RecoveryRequest
{
	public string IndexName { get; set; }

	public int Shard { get; set; }

	public string NodeName { get; set; }

	/// <summary>Первый номер, которого у реплики нет.</summary>
	public long FromSeqNo { get; set; }

	/// <summary>Терм операции, которой у реплики заканчивается журнал: сверка с хвостом примари.</summary>
	public long LastTerm { get; set; }

	/// <summary>Последний проход: после него примари переводит реплику в insync.</summary>
	public bool Finalize { get; set; }
}

public sealed class RecoveryResponse
{
	public bool Success { get; set; }

	/// <summary>
	/// Set when this node is not primary, or when marking the replica started failed.
	/// </summary>
	public string Error { get; set; }

	/// <summary>Реплика расходится с журналом примари: её хвост нужно отбросить и восстановить заново.</summary>
	public bool Reset { get; set; }

	public List<ShardOperation> Operations { get; set; }

	public long PrimaryMaxSeqNo { get; set; }

	public long PrimaryTerm { get; set; }

	public long GlobalCheckpoint { get; set; }

	/// <summary>Реплика с финальным проходом переведена в insync.</summary>
	public bool Started { get; set; }
}
