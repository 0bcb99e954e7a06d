/*
 * Keeps this node's local shard copies in step with the cluster state. SyncAsync reads one state
 * snapshot and releases copies no longer assigned here. It opens newly assigned ones, repairs
 * failed ones, and for initializing copies either reports a primary as started or starts
 * background recovery of a replica from the primary. Each shard writes operations to its op log
 * before applying them to the search engine, and advances the local checkpoint only after the
 * engine accepts them, so replay can fill the gap after a failure. Writers that change a shard's
 * log or engine hold that shard's Lock.
 */
using System.Collections.Concurrent;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Api.Host.Helpers;
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>
/// Управляет локальными копиями шардов: поднимает их поисковые движки, применяет реплицированные операции
/// и проводит node recovery.
/// </summary>
public sealed class ClusterShardManager : IClusterShardManager
{
    private readonly ClusterSettings _settings;
    private readonly IClusterStateService _stateService;
    private readonly ISearchServiceManager _searchManager;
    private readonly IClusterMembership _membership;
    private readonly IClusterTransport _transport;
    private readonly ILocalLogger _logger;

    /// <summary>
    /// Keys come from Key, such as "docs/3", compared case-insensitively, the same comparer
    /// GetAssignedCopies uses, so keys from state and keys held here match regardless of case.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalShard> _shards = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Upper bound for GetReadyEngine's 50 ms polling, which is about 6000 polls before it throws.
    /// </summary>
    private static readonly TimeSpan EngineReadyTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Pause between failed recovery attempts in RecoverAsync; cancellation during the pause ends
    /// recovery.
    /// </summary>
    private static readonly TimeSpan RecoveryRetryDelay = TimeSpan.FromSeconds(1);

    public ClusterShardManager(ClusterDependencies dependencies, IClusterStateService stateService,
        ISearchServiceManager searchManager)
    {
        // Only the dependencies bundle is checked here; it supplies settings, membership,
        // transport and logger.
        ArgumentNullException.ThrowIfNull(dependencies);

        _settings = dependencies.Settings;
        _membership = dependencies.Membership;
        _transport = dependencies.Transport;
        _logger = dependencies.Logger;
        _stateService = stateService;
        _searchManager = searchManager;
    }

    public LocalShard? Get(string indexName, int shard)
    {
        // A null index name yields null instead of building a key.
        if (indexName == null)
        {
            return null;
        }

        return _shards.TryGetValue(Key(indexName, shard), out var local) ? local : null;
    }

    /// <summary>
    /// Order matters: log first, engine second, checkpoint last. If the engine throws, the
    /// operations stay in the log beyond the checkpoint, and ReplayUnapplied later applies them.
    /// Operations must be in ascending SeqNo order, because the checkpoint takes the last one's
    /// SeqNo. For example, after appending 11..15 and applying them, LocalCheckpoint becomes 15.
    /// </summary>
    public void AppendAndApply(LocalShard shard, IReadOnlyList<ShardOperation> operations)
    {
        if (operations.Count == 0)
        {
            return;
        }

        shard.OpLog.Append(operations);

        try
        {
            ApplyToEngine(shard.EngineName, operations);
        }
        catch
        {
            // The flag makes the next SyncAsync run RepairAsync for this shard; the exception
            // still reaches the caller.
            shard.IsFailed = true;
            throw;
        }

        shard.OpLog.Checkpoint.LocalCheckpoint = operations[^1].SeqNo;
        shard.OpLog.SaveCheckpoint();
    }

    public async Task SyncAsync(CancellationToken cancellationToken)
    {
        // Only nodes with clustering enabled and the Data role hold shard copies; the check is a
        // bit test on the role flags.
        if (!_settings.Enabled || (_settings.Roles & NodeRoles.Data) == 0)
        {
            return;
        }

        var state = _stateService.State;
        // The same snapshot drives both the release pass and the open pass, so both work from one
        // routing table.
        var desired = GetAssignedCopies(state);

        // Больше не назначенные копии удаляются только когда в текущей таблице есть другая действующая копия
        // или индекса больше нет. Иначе данные не трогаем.
        foreach (var key in _shards.Keys.Where(x => !desired.ContainsKey(x)).ToList())
        {
            // Keys were copied with ToList before this loop, because ReleaseAsync removes entries
            // from _shards.
            await ReleaseAsync(key, state, cancellationToken).ConfigureAwait(false);
        }

        foreach (var (key, assigned) in desired)
        {
            // Open registers the new shard in _shards itself.
            var local = _shards.TryGetValue(key, out var existing) ? existing : Open(key, assigned.IndexName, assigned.Routing.Shard);

            if (local.IsFailed)
            {
                // Repair runs before state handling, so a replica starts recovery from a log whose
                // unapplied tail has been replayed where possible.
                await RepairAsync(local, cancellationToken).ConfigureAwait(false);
            }

            // Started copies need no action beyond staying open.
            if (assigned.Copy.State != ShardCopyState.Initializing)
            {
                continue;
            }

            if (assigned.Copy.IsPrimary)
            {
                // An initializing primary is reported started directly, without recovery. If the
                // report fails, the copy stays Initializing and the next SyncAsync reports again.
                await ReportStartedAsync(local, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // TryBeginRecovery lets only one recovery run per shard. The task is not awaited;
            // RecoverAsync logs its own errors and calls EndRecovery in finally, so a later sync
            // can start another recovery.
            if (local.TryBeginRecovery())
            {
                _ = RecoverAsync(local, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Walks every index and shard routing and keeps entries where FindCopy finds a copy for this
    /// node's name. A null Shards list counts as empty.
    /// </summary>
    private Dictionary<string, AssignedCopy> GetAssignedCopies(ClusterState state)
    {
        var result = new Dictionary<string, AssignedCopy>(StringComparer.OrdinalIgnoreCase);

        foreach (var index in state.Indexes.Values)
        {
            foreach (var routing in index.Shards ?? new List<ShardRouting>())
            {
                var copy = ClusterRouting.FindCopy(routing, _settings.NodeName);
                if (copy != null)
                {
                    result[Key(index.Name, routing.Shard)] = new AssignedCopy(index.Name, routing, copy);
                }
            }
        }

        return result;
    }

    private LocalShard Open(string key, string indexName, int shard)
    {
        // Layout is DataFolder/shards/<index>/<shard>, for example data/shards/docs/0;
        // ReleaseAsync deletes this same folder.
        var folder = Path.Combine(_settings.DataFolder, "shards", indexName, shard.ToString());
        var log = new ShardOpLog(folder);
        log.Load();

        var local = new LocalShard(indexName, shard, folder, log);
        // Creating the engine here starts its preparation early; GetReadyEngine later calls Create
        // with the same name and waits until it is ready.
        _searchManager.Create(local.EngineName);

        // Операции, которых нет в локальном индексе, догоняются сразу.
        try
        {
            // A replay failure does not stop the open: the shard is registered as failed and
            // SyncAsync repairs it.
            ReplayUnapplied(local);
        }
        catch (Exception ex)
        {
            local.IsFailed = true;
            _logger.Error($"Cluster shard {indexName}/{shard} replay failed on open", ex);
        }

        _shards[key] = local;
        _logger.Info($"Cluster shard {indexName}/{shard} opened, operations 1..{log.MaxSeqNo}");

        return local;
    }

    /// <summary>
    /// Воспроизводит в индекс операции, которых там нет.
    /// Операции пишутся в журнал до применения в индекс, поэтому после сбоя операции после
    /// checkpoint’а в индексе могут отсутствовать.
    /// </summary>
    private void ReplayUnapplied(LocalShard local)
    {
        // Reads the log in batches of RecoveryBatchSize after the local checkpoint and saves the
        // checkpoint after each batch, so an interrupted replay resumes at the last saved batch.
        // For example, with checkpoint 40, MaxSeqNo 95 and batch size 50, it applies 41..90 and
        // then 91..95. Exceptions propagate, which leaves IsFailed unchanged.
        var log = local.OpLog;

        while (log.Checkpoint.LocalCheckpoint < log.MaxSeqNo)
        {
            var batch = log.ReadFrom(log.Checkpoint.LocalCheckpoint + 1, _settings.RecoveryBatchSize);
            if (batch.Count == 0)
            {
                // The checkpoint would not advance on an empty read, so the loop stops instead of
                // spinning.
                break;
            }

            ApplyToEngine(local.EngineName, batch);
            log.Checkpoint.LocalCheckpoint = batch[^1].SeqNo;
            log.SaveCheckpoint();
        }

        local.IsFailed = false;
    }

    private async Task RepairAsync(LocalShard local, CancellationToken cancellationToken)
    {
        // The lock keeps replay from interleaving with recovery steps or release on the same
        // shard.
        await local.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            ReplayUnapplied(local);
            _logger.Info($"Cluster shard {local.IndexName}/{local.Shard} repaired");
        }
        catch (Exception ex)
        {
            // IsFailed stays set because the replay did not finish, so the next SyncAsync tries
            // again.
            _logger.Error($"Cluster shard {local.IndexName}/{local.Shard} is still failed", ex);
        }
        finally
        {
            local.Lock.Release();
        }
    }

    private async Task ReportStartedAsync(LocalShard local, CancellationToken cancellationToken)
    {
        var result = await _stateService.ShardStartedAsync(local.IndexName, local.Shard, _settings.NodeName,
            cancellationToken).ConfigureAwait(false);

        if (!result.Success)
        {
            _logger.Warn($"Cluster shard {local.IndexName}/{local.Shard} is not marked started: {result.Error}");
        }
    }

    private async Task RecoverAsync(LocalShard local, CancellationToken cancellationToken)
    {
        try
        {
            _logger.Info($"Cluster shard {local.IndexName}/{local.Shard} recovery started");

            while (!cancellationToken.IsCancellationRequested)
            {
                // The state is read again on each attempt because routing may change while
                // recovery runs.
                var state = _stateService.State;
                var routing = ClusterRouting.FindShard(state, local.IndexName, local.Shard);
                // This is this node's copy, found by node name.
                var primaryCopy = ClusterRouting.FindCopy(routing, _settings.NodeName);

                // Роль могли переназначить, пока шла попытка, тогда recovery не нужен.
                if (primaryCopy == null || primaryCopy.IsPrimary || primaryCopy.State != ShardCopyState.Initializing)
                {
                    return;
                }

                var primary = ClusterRouting.FindPrimary(routing);
                // A missing primary or an unresolvable node yields a null address; the attempt is
                // then skipped and retried after the delay.
                var address = ClusterRouting.ResolveAddress(_membership, state, primary?.NodeName);

                if (address != null && await RecoverStepAsync(local, address, cancellationToken).ConfigureAwait(false))
                {
                    _logger.Info($"Cluster shard {local.IndexName}/{local.Shard} recovered, operations 1..{local.OpLog.MaxSeqNo}");
                    return;
                }

                await Task.Delay(RecoveryRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error($"Cluster shard {local.IndexName}/{local.Shard} recovery failed", ex);
        }
        finally
        {
            local.EndRecovery();
        }
    }

    /// <summary>
    /// Один шаг recovery: догоняет хвост журнала и, когда журнал уже полный,
    /// под той же блокировкой выполняет финальный шаг.
    /// </summary>
    private async Task<bool> RecoverStepAsync(LocalShard local, string address, CancellationToken cancellationToken)
    {
        // The first request is sent without the lock, so the network wait does not block other
        // writers on this shard.
        var response = await RequestRecoveryAsync(local, address, false, cancellationToken).ConfigureAwait(false);
        if (response == null)
        {
            return false;
        }

        await local.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (response.Reset)
            {
                // Reset means the primary found the local history incompatible. The data is
                // dropped and the next attempt requests from the cleared log.
                ResetLocked(local);
                return false;
            }

            ApplyRecoveredLocked(local, response);

            // Журнал еще отстает от первичного: финализация откладывается до следующей попытки.
            if (local.OpLog.MaxSeqNo < response.PrimaryMaxSeqNo)
            {
                return false;
            }

            // The finalize request is sent while the lock is still held, so no lock-holding writer
            // can append between this request and applying its answer.
            var final = await RequestRecoveryAsync(local, address, true, cancellationToken).ConfigureAwait(false);
            if (final == null || final.Reset)
            {
                return false;
            }

            ApplyRecoveredLocked(local, final);

            // Recovery finishes only when the primary reports the copy as started; otherwise
            // RecoverAsync retries.
            return final.Started;
        }
        finally
        {
            local.Lock.Release();
        }
    }

    private async Task<RecoveryResponse?> RequestRecoveryAsync(LocalShard local, string address, bool finalize,
        CancellationToken cancellationToken)
    {
        var log = local.OpLog;

        // FromSeqNo asks for everything after the local log. LastTerm is the term of the last
        // local operation, which the primary can use to answer with Reset.
        var request = new RecoveryRequest
        {
            IndexName = local.IndexName,
            Shard = local.Shard,
            NodeName = _settings.NodeName,
            FromSeqNo = log.MaxSeqNo + 1,
            LastTerm = log.TermAt(log.MaxSeqNo),
            Finalize = finalize
        };

        // The timeout is the sum of the replication and proposal timeouts.
        var result = await _transport
            .SendAsync<RecoveryRequest, RecoveryResponse>(address, "/api/v1/cluster/internal/shard/recover",
                request, _settings.ReplicationTimeout + _settings.ProposalTimeout, cancellationToken)
            .ConfigureAwait(false);

        if (result?.Success == true)
        {
            return result;
        }

        // A null or unsuccessful result is logged at debug level only; the caller treats null as a
        // failed attempt.
        _logger.Debug($"Cluster shard {local.IndexName}/{local.Shard} recovery step failed: {result?.Error}");
        return null;
    }

    private void ApplyRecoveredLocked(LocalShard local, RecoveryResponse response)
    {
        var log = local.OpLog;

        // Применяется только хвост: операции могли прийти параллельным recovery или обычной репликацией,
        // записанные при удержании блокировки, пока шел запрос.
        var operations = (response.Operations ?? new List<ShardOperation>())
            .Where(x => x.SeqNo > log.MaxSeqNo)
            .ToList();

        // Operations are appended only when they continue the log without a gap: a tail starting
        // at 125 on a log ending at 120 is ignored.
        if (operations.Count > 0 && operations[0].SeqNo == log.MaxSeqNo + 1)
        {
            AppendAndApply(local, operations);
        }

        // The term and the global checkpoint only move forward, and they are saved even when no
        // operations were applied.
        log.Checkpoint.PrimaryTerm = Math.Max(log.Checkpoint.PrimaryTerm, response.PrimaryTerm);
        log.Checkpoint.GlobalCheckpoint = Math.Max(log.Checkpoint.GlobalCheckpoint, response.GlobalCheckpoint);
        log.SaveCheckpoint();
    }

    /// <summary>
    /// Runs under the shard lock. It drops the engine and the log, then creates an empty engine
    /// under the same name.
    /// </summary>
    private void ResetLocked(LocalShard local)
    {
        _logger.Warn($"Cluster shard {local.IndexName}/{local.Shard} diverged from the primary, its data is dropped");

        _searchManager.Drop(local.EngineName);
        local.OpLog.Clear();
        _searchManager.Create(local.EngineName);
    }

    private async Task ReleaseAsync(string key, ClusterState state, CancellationToken cancellationToken)
    {
        // The shard leaves _shards even when its data is kept. If it is assigned here again, Open
        // reloads it from the folder.
        if (!_shards.TryRemove(key, out var local))
        {
            return;
        }

        // Пока индекс существует и в текущей таблице нет другой действующей копии, данные не удаляются:
        // копия может быть единственной.
        var routing = ClusterRouting.FindShard(state, local.IndexName, local.Shard);
        // A null routing counts as having no other copy. Only in-sync copies on other nodes count.
        var hasOtherCopy = routing != null &&
            routing.Copies.Any(x => ClusterRouting.IsInSync(x) && !ClusterRouting.IsSameNode(x.NodeName, _settings.NodeName));

        // Data is deleted only when the index is gone from state, or when another in-sync copy
        // exists elsewhere.
        if (state.Indexes.ContainsKey(local.IndexName) && !hasOtherCopy)
        {
            _logger.Warn(
                $"Cluster shard {local.IndexName}/{local.Shard} is not assigned to this node and has no other in-sync copy, its data is kept");
            return;
        }

        // Waits for any running repair or recovery step on this shard before dropping its files.
        await local.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            _searchManager.Drop(local.EngineName);
            local.OpLog.Clear();

            if (Directory.Exists(local.Folder))
            {
                Directory.Delete(local.Folder, true);
            }

            _logger.Info($"Cluster shard {local.IndexName}/{local.Shard} is dropped from this node");
        }
        finally
        {
            local.Lock.Release();
        }
    }

    /// <summary>
    /// Применяет операции в поисковый движок через общий контракт (тот же, что обычная индексация).
    /// Индексирование идет пачкой, но не больше одного документа на один Id: повтор Id начинает новую пачку,
    /// так что поздняя операция перекрывает раннюю. Удаление Id отделяется так же,
    /// а следующая пачка пересоздает документ.
    /// Движок готовится асинхронно после создания, поэтому применение ждет его готовности.
    /// </summary>
    private void ApplyToEngine(string engineName, IReadOnlyList<ShardOperation> operations)
    {
        // Blocks the calling thread until the engine is ready, or throws after the timeout. For
        // example, operations [Index a, Index b, Index a, Delete b, Index c] give batch {a,b},
        // then batch {a}, then delete b, then batch {c}.
        var engine = GetReadyEngine(engineName);

        var batch = new List<ShardOperation>();
        // Ids are compared with the ordinal comparer, so ids that differ only in case count as
        // different documents.
        var ids = new HashSet<string>(StringComparer.Ordinal);

        foreach (var operation in operations)
        {
            if (operation.Type == ShardOperationType.Delete || ids.Contains(operation.Id))
            {
                IndexBatch(engine, batch);
                batch.Clear();
                ids.Clear();
            }

            if (operation.Type == ShardOperationType.Delete)
            {
                engine.DeleteDocuments(new List<string> { operation.Id });
            }
            else
            {
                batch.Add(operation);
                ids.Add(operation.Id);
            }
        }

        IndexBatch(engine, batch);
    }

    /// <summary>
    /// Existing documents with the batch's ids are deleted first and then indexed again. An
    /// operation whose document is null still removes the existing document, but adds nothing.
    /// </summary>
    private static void IndexBatch(ISearchServiceEngine engine, List<ShardOperation> batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        var existing = engine.IsExists(batch.Select(x => x.Id).ToList());
        if (existing?.Count > 0)
        {
            engine.DeleteDocuments(existing);
        }

        var documents = batch.Select(x => x.Document?.GetDocument())
            .Where(x => x != null).Cast<IndexDocument>()
            .ToArray();

        if (documents.Length > 0)
        {
            engine.Index(documents);
        }
    }

    /// <summary>
    /// Создает или получает локальный движок и ждет его готовности.
    /// </summary>
    private ISearchServiceEngine GetReadyEngine(string engineName)
    {
        // Polls every 50 ms. The InvalidOperationException it throws on timeout makes
        // AppendAndApply mark the shard failed.
        var engine = _searchManager.Create(engineName);
        var deadline = DateTime.UtcNow + EngineReadyTimeout;

        while (!engine.IsReady)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new InvalidOperationException($"Local index {engineName} is not ready");
            }

            Thread.Sleep(50);
        }

        return engine;
    }

    /// <summary>
    /// Holds the index name, the routing entry and this node's copy taken from one state snapshot.
    /// </summary>
    private sealed class AssignedCopy
    {
        public AssignedCopy(string indexName, ShardRouting routing, ShardCopy copy)
        {
            IndexName = indexName;
            Routing = routing;
            Copy = copy;
        }

        public string IndexName { get; }

        public ShardRouting Routing { get; }

        public ShardCopy Copy { get; }
    }

    /// <summary>
    /// For example, ("docs", 3) gives "docs/3".
    /// </summary>
    private static string Key(string indexName, int shard) => $"{indexName}/{shard}";
}
