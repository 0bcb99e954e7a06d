/*
 * Runs the shard write path from a primary copy to its replicas and serves replica recovery. A
 * primary write takes the shard's lock, confirms from routing that this node is still primary, and
 * numbers the operations after MaxSeqNo with the routing term. It then applies them locally and
 * sends them in parallel to every insync replica. It acknowledges only after each replica has
 * applied the batch or been marked failed, then raises the global checkpoint to the lowest
 * confirmed local checkpoint. Replicas refuse older terms and ask for recovery on disagreement.
 * Recovery hands out the log tail and starts the replica on the final pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>Репликация и восстановление — примари синхронно ждёт все insync-реплики.</summary>
public sealed class ShardReplicationService : IShardReplicationService
{
	public ShardReplicationService(ClusterDependencies dependencies, IClusterStateService stateService, IClusterShardManager shardManager)
	{
		ArgumentNullException.ThrowIfNull(dependencies);
		_settings = dependencies.Settings;
		_membership = dependencies.Membership;
		_transport = dependencies.Transport;
		_logger = dependencies.Logger;
		_stateService = stateService;
		_shardManager = shardManager;
	}

	private readonly ClusterSettings _settings;
	private readonly IClusterStateService _stateService;
	private readonly IClusterShardManager _shardManager;
	private readonly IClusterMembership _membership;
	private readonly IClusterTransport _transport;
	private readonly ILocalLogger _logger;

	/// <summary>Примари назначает номера и ждёт все insync-реплики перед подтверждением клиенту.</summary>
	public async Task<ShardWriteResult> WriteAsync(ShardWriteRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		// An empty or missing batch succeeds at once with 0 and touches neither the lock nor the
		// log.
		if (request.Operations == null || request.Operations.Count == 0)
		{
			return ShardWriteResult.Ok(0);
		}

		LocalShard local = _shardManager.Get(request.IndexName, request.Shard);
		if (local == null)
		{
			return NotPrimary(request);
		}

		// A shard flagged as failed is reported with notPrimary set, the same signal a caller gets
		// from a node that is not primary.
		if (local.IsFailed)
		{
			return ShardWriteResult.Fail($"Shard {request.IndexName}/{request.Shard} is being repaired", notPrimary: true);
		}

		// The per-shard lock serializes writes, replica applies and recovery reads on this copy,
		// so sequence numbers are handed out one batch at a time.
		await local.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Routing is read only after the lock is taken, so a primary change that landed while
			// waiting is seen before any number is assigned.
			ShardRouting routing = ClusterRouting.FindShard(_stateService.State, request.IndexName, request.Shard);
			ShardCopy primary = ClusterRouting.FindPrimary(routing);
			// Если кластер уже переназначил примари на другой узел — пишет не он.
			if (!ClusterRouting.IsSameNode(primary?.NodeName, _settings.NodeName))
			{
				return NotPrimary(request);
			}

			// Numbers follow the current MaxSeqNo with the term from routing; with MaxSeqNo 10,
			// three operations get 11, 12 and 13.
			List<ShardOperation> numbered = Number(local.OpLog, request.Operations, routing.PrimaryTerm);
			// The primary applies the batch locally first, and replicas get it afterwards while
			// the lock is still held.
			_shardManager.AppendAndApply(local, numbered);

			return await ReplicateAsync(local, routing, numbered, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			local.Lock.Release();
		}
	}

	/// <summary>Реплика применяет пришедшие из журнала операции с теми же номерами и термами.</summary>
	public async Task<ReplicateResponse> HandleReplicateAsync(ReplicateRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		LocalShard local = _shardManager.Get(request.IndexName, request.Shard);
		// Копии шарда на узле нет — ей нужно восстановление.
		if (local == null)
		{
			return new ReplicateResponse { NeedsRecovery = true };
		}

		await local.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			ShardOpLog log = local.OpLog;
			ShardRouting routing = ClusterRouting.FindShard(_stateService.State, request.IndexName, request.Shard);
			// The highest term this copy has seen comes from its own checkpoint or the cluster
			// routing; with checkpoint term 5 and routing term 6, a request at term 5 is refused.
			long known = Math.Max(log.Checkpoint.PrimaryTerm, routing?.PrimaryTerm ?? 0);
			if (request.PrimaryTerm < known)
			{
				// От старого примари, он не знает о новом — с ним писать нельзя.
				return new ReplicateResponse { StalePrimary = true };
			}

			// Accepting a request records its term, so later batches from an older primary fail
			// the check above.
			log.Checkpoint.PrimaryTerm = request.PrimaryTerm;

			List<ShardOperation> fresh = new();
			// A null list counts as empty; operations past MaxSeqNo are collected, while those
			// already held are only checked against the stored term and never re-applied.
			foreach (ShardOperation operation in request.Operations ?? new List<ShardOperation>())
			{
				if (operation.SeqNo > log.MaxSeqNo)
				{
					fresh.Add(operation);
					continue;
				}

				// Операция с таким номером уже есть, проверяем, что это та же самая.
				if (log.TermAt(operation.SeqNo) != operation.PrimaryTerm)
				{
					return NeedsRecovery(log);
				}
			}

			// Между полученным куском и уже имеющимся разрыв — локальные номера разошлись с примари.
			if (fresh.Count > 0 && fresh[0].SeqNo != log.MaxSeqNo + 1)
			{
				// With MaxSeqNo 10, a batch 9..12 passes because 11 follows 10, but a batch 13..14
				// would leave 11 and 12 missing.
				return NeedsRecovery(log);
			}

			// Operations are applied only once every check has passed, so a refused batch adds
			// nothing to the log.
			_shardManager.AppendAndApply(local, fresh);
			// The global checkpoint only moves forward; a lower value from the primary is ignored.
			log.Checkpoint.GlobalCheckpoint = Math.Max(log.Checkpoint.GlobalCheckpoint, request.GlobalCheckpoint);
			log.SaveCheckpoint();

			// The reply carries this copy's local checkpoint, which the primary uses to compute
			// the global checkpoint.
			return new ReplicateResponse { Success = true, LocalCheckpoint = log.Checkpoint.LocalCheckpoint };
		}
		finally
		{
			local.Lock.Release();
		}
	}

	/// <summary>Примари отдаёт своей реплике хвост журнала, а на финальном проходе переводит её в insync.</summary>
	public async Task<RecoveryResponse> HandleRecoveryAsync(RecoveryRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		LocalShard local = _shardManager.Get(request.IndexName, request.Shard);
		ShardRouting routing = ClusterRouting.FindShard(_stateService.State, request.IndexName, request.Shard);
		// This first check, made outside the lock, answers a node that is not primary without
		// waiting for the shard.
		if (local == null || !ClusterRouting.IsSameNode(ClusterRouting.FindPrimary(routing)?.NodeName, _settings.NodeName))
		{
			return new RecoveryResponse { Error = $"This node is not the primary of {request.IndexName}/{request.Shard}" };
		}

		await local.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Routing is read again under the lock, since the primary may have moved while waiting.
			routing = ClusterRouting.FindShard(_stateService.State, request.IndexName, request.Shard);
			if (!ClusterRouting.IsSameNode(ClusterRouting.FindPrimary(routing)?.NodeName, _settings.NodeName))
			{
				return new RecoveryResponse { Error = $"This node is not the primary of {request.IndexName}/{request.Shard}" };
			}

			ShardOpLog log = local.OpLog;
			// The primary's MaxSeqNo, term and global checkpoint are returned even when the answer
			// is Reset.
			RecoveryResponse response = new()
			{
				Success = true,
				PrimaryMaxSeqNo = log.MaxSeqNo,
				PrimaryTerm = log.Checkpoint.PrimaryTerm,
				GlobalCheckpoint = log.Checkpoint.GlobalCheckpoint
			};

			// У реплики должен быть тот же терм последней операции, иначе её хвост расходится с журналом примари.
			long checkAt = request.FromSeqNo - 1;
			// With FromSeqNo 21, position 20 is checked: a primary whose MaxSeqNo is 18, or whose
			// term at 20 differs from LastTerm, answers Reset.
			if (checkAt > log.MaxSeqNo || log.TermAt(checkAt) != request.LastTerm)
			{
				response.Reset = true;
				return response;
			}

			// Ordinary passes are capped at RecoveryBatchSize, while the final pass reads
			// everything left, so the replica has no gap when it is started.
			int batch = request.Finalize ? int.MaxValue : _settings.RecoveryBatchSize;
			response.Operations = log.ReadFrom(request.FromSeqNo, batch);

			if (request.Finalize)
			{
				// The started command is sent while the shard lock is held, so no write on this
				// shard can be numbered between the final read and the replica's start.
				ClusterCommandResult started = await _stateService.ShardStartedAsync(request.IndexName, request.Shard, request.NodeName, cancellationToken).ConfigureAwait(false);
				// Operations are returned even if starting fails, with Started false and the error
				// passed back.
				response.Started = started.Success;
				if (!started.Success)
				{
					response.Error = started.Error;
				}
			}

			return response;
		}
		finally
		{
			local.Lock.Release();
		}
	}

	private async Task<ShardWriteResult> ReplicateAsync(LocalShard local, ShardRouting routing, List<ShardOperation> operations, CancellationToken cancellationToken)
	{
		ShardOpLog log = local.OpLog;
		// Only non-primary copies in insync receive the write, and copies outside insync are not
		// waited on.
		List<string> replicas = routing.Copies.Where(x => !x.IsPrimary && ClusterRouting.IsInSync(x)).Select(x => x.NodeName).ToList();
		ReplicateRequest request = new()
		{
			IndexName = local.IndexName,
			Shard = local.Shard,
			PrimaryTerm = routing.PrimaryTerm,
			Operations = operations,
			GlobalCheckpoint = log.Checkpoint.GlobalCheckpoint
		};

		// All sends run in parallel, and WhenAll keeps the order of replicas, so responses[i]
		// belongs to replicas[i]. A null reply, as when no address is found, counts as a failure
		// below.
		ReplicateResponse[] responses = await Task.WhenAll(replicas.Select(x => SendReplicateAsync(x, request, cancellationToken))).ConfigureAwait(false);
		// A stale-primary reply overrides all others: the write is refused without marking any
		// replica failed.
		if (responses.Any(x => x?.StalePrimary == true))
		{
			// Кластер переназначил примари — эта запись устарела.
			return ShardWriteResult.Fail($"Shard {local.IndexName}/{local.Shard} has a newer primary", notPrimary: true);
		}

		// Подтверждаем, когда каждая insync-реплика либо применила запись, либо выведена из insync.
		List<long> checkpoints = new() { log.Checkpoint.LocalCheckpoint };
		// If the primary is at 13, replicas answer 13 and 12, and a third is marked failed, the
		// global checkpoint becomes the larger of its old value and 12.
		for (int index = 0; index < replicas.Count; index++)
		{
			if (responses[index]?.Success == true)
			{
				checkpoints.Add(responses[index].LocalCheckpoint);
				continue;
			}

			// Any replica without success, including one asking for recovery, must be taken out of
			// insync before the write can be acknowledged.
			string failure = await MarkFailedAsync(local, replicas[index], routing.PrimaryTerm, cancellationToken).ConfigureAwait(false);
			if (failure != null)
			{
				return ShardWriteResult.Fail(failure, notPrimary: true);
			}
		}

		// Failed replicas add no checkpoint, so they do not hold the global checkpoint back.
		log.Checkpoint.GlobalCheckpoint = Math.Max(log.Checkpoint.GlobalCheckpoint, checkpoints.Min());
		log.SaveCheckpoint();
		// The result reports the highest sequence number now in the primary's log.
		return ShardWriteResult.Ok(log.MaxSeqNo);
	}

	/// <summary>Копия, не подтвердившая запись, выводится из insync в кластерном состоянии. Провал — запись нельзя подтверждать.</summary>
	private async Task<string> MarkFailedAsync(LocalShard local, string replica, long primaryTerm, CancellationToken cancellationToken)
	{
		_logger.Warn($"Cluster shard {local.IndexName}/{local.Shard}: replica {replica} missed a write");
		ClusterCommandResult result = await _stateService.ShardFailedAsync(local.IndexName, local.Shard, replica, primaryTerm, cancellationToken).ConfigureAwait(false);
		// Null means the replica was marked out of sync; any text is the reason the whole write
		// fails.
		return result.Success ? null : "Replica " + replica + " missed the write and was not marked out of sync: " + result.Error;
	}

	private async Task<ReplicateResponse> SendReplicateAsync(string nodeName, ReplicateRequest request, CancellationToken cancellationToken)
	{
		// The address is looked up from membership and cluster state on every send, and a replica
		// without one is treated as not answering.
		string address = ClusterRouting.ResolveAddress(_membership, _stateService.State, nodeName);
		if (address == null)
		{
			return null;
		}

		// ReplicationTimeout is passed along with the caller's token.
		return await _transport.SendAsync<ReplicateRequest, ReplicateResponse>(address, "/api/v1/cluster/internal/shard/replicate", request, _settings.ReplicationTimeout, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Примари проставляет свой терм: операция с любого источника получает его уже здесь.</summary>
	private static List<ShardOperation> Number(ShardOpLog log, List<ShardOperation> source, long primaryTerm)
	{
		// The checkpoint term never goes down here, even if routing carries a lower term than the
		// log has already seen.
		log.Checkpoint.PrimaryTerm = Math.Max(log.Checkpoint.PrimaryTerm, primaryTerm);
		// Each operation is copied with a new number and the primary's term, keeping Type, Id and
		// Document. ToList fixes all numbers before the batch is appended.
		return source.Select((x, index) => new ShardOperation
		{
			SeqNo = log.MaxSeqNo + 1 + index,
			PrimaryTerm = primaryTerm,
			Type = x.Type,
			Id = x.Id,
			Document = x.Document
		}).ToList();
	}

	private static ReplicateResponse NeedsRecovery(ShardOpLog log)
	{
		// The refusal also reports how far this copy's local checkpoint has reached.
		return new ReplicateResponse { NeedsRecovery = true, LocalCheckpoint = log.Checkpoint.LocalCheckpoint };
	}

	private static ShardWriteResult NotPrimary(ShardWriteRequest request)
	{
		return ShardWriteResult.Fail($"This node is not the primary of {request.IndexName}/{request.Shard}", notPrimary: true);
	}
}
