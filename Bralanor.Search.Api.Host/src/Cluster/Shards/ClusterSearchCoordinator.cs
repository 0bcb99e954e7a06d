/*
 * Runs a search or an id lookup against a distributed index by sending one request per shard in
 * parallel and merging the answers into a single JSON response with an HTTP-style status code.
 * Both public methods check their input, resolve the index through TryGetIndex, build per-shard
 * requests and hand each one to QueryShardAsync. QueryShardAsync walks the copies that
 * GetCandidates orders, running the query in-process when a copy lives on this node and over
 * IClusterTransport otherwise. Merge passes the successful answers to ClusterSearchMerger and then
 * disposes the parsed documents. The only mutable state is _rotation, which concurrent calls share
 * and change only through Interlocked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Bralanor.Search.Api.Host.Cluster;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>
/// Координирует распределённый поиск и получение документов по shard-ам.
/// </summary>
public sealed class ClusterSearchCoordinator
    : IClusterSearchCoordinator
{
    private readonly ClusterSettings _settings;
    private readonly IClusterStateService _stateService;
    private readonly IShardSearchService _shardSearch;
    private readonly IClusterMembership _membership;
    private readonly IClusterTransport _transport;
    /// <summary>
    /// Counter that spreads multi-copy shard queries across copies. It is incremented on every such
    /// query and may wrap past int.MaxValue, which the uint cast in GetCandidates absorbs.
    /// </summary>
    private int _rotation;

    /// <summary>
    /// Page size used when the caller passes a Count of zero or less.
    /// </summary>
    private const int DefaultCount = 100;

    /// <summary>
    /// Создаёт координатор распределённого поиска.
    /// </summary>
    public ClusterSearchCoordinator(
        ClusterDependencies dependencies,
        IClusterStateService stateService,
        IShardSearchService shardSearch)
    {
        // Only the dependencies bundle is null-checked; stateService and shardSearch are stored as
        // given.
        ArgumentNullException.ThrowIfNull(dependencies);
        _settings = dependencies.Settings;
        _membership = dependencies.Membership;
        _transport = dependencies.Transport;
        _stateService = stateService;
        _shardSearch = shardSearch;
    }

    /// <summary>
    /// Выполняет распределённый поиск по всем shard-ам distributed index.
    /// </summary>
    public async Task<ClusterSearchResponse> SearchAsync(
        string indexName,
        SearchDocumentRequest request,
        CancellationToken cancellationToken)
    {
        // A null request or a null or empty Query gets a 400 before any index lookup.
        if (string.IsNullOrEmpty(request?.Query))
        {
            return Error(400, "Query is empty");
        }

        if (!TryGetIndex(indexName, out ClusterIndexInfo index, out ClusterSearchResponse notFound))
        {
            return notFound;
        }

        // The window the merger cuts from the globally ordered hits. A negative Offset is clamped
        // to 0 and a non-positive Count becomes 100, so Offset -5, Count 0 becomes Offset 0, Count
        // 100.
        SearchDocumentRequest page = new SearchDocumentRequest
        {
            Offset = Math.Max(0, request.Offset),
            Count = request.Count > 0
                ? request.Count
                : DefaultCount,
            Order = request.Order,
            OrderField = request.OrderField
        };

        // Каждый узел отдает offset + count hit-ов, чтобы глобальная сортировка
        // могла закрыть страницу без дополнительных проходов по shard-ам.
        SearchDocumentRequest shardQuery = CopyForShards(
            request,
            size: page.Offset + page.Count);

        // With Offset 20 and Count 10, every shard is asked for its top 30 from offset 0, and the
        // merger then skips 20 and takes 10 of the combined list. The Select is lazy, so the shard
        // queries start only when WhenAll enumerates it.
        IEnumerable<Task<ShardAnswer>> tasks = index.Shards
            .Select(routing =>
            {
                ShardSearchRequest shardRequest = new ShardSearchRequest
                {
                    IndexName = indexName,
                    Shard = routing.Shard,
                    Request = shardQuery
                };

                // The lambda captures the same shardRequest that is sent over the wire, so local
                // and remote copies receive identical input.
                return QueryShardAsync(
                    routing,
                    "/api/v1/cluster/internal/shard/search",
                    shardRequest,
                    () => _shardSearch.Search(shardRequest),
                    cancellationToken);
            });

        // Exceptions thrown inside any QueryShardAsync call fault the whole search. A shard with
        // no answering copy comes back as an error answer instead.
        ShardAnswer[] answers = await Task
            .WhenAll(tasks)
            .ConfigureAwait(false);

        // The full shard count is passed, so shards that did not answer are reported as failed.
        return Merge(
            answers,
            page,
            index.Shards.Count);
    }

    /// <summary>
    /// Получает документы по identifiers, распределёнными между shard-ами.
    /// </summary>
    public async Task<ClusterSearchResponse> GetDocumentsAsync(
        string indexName,
        ClusterGetDocumentsRequest request,
        CancellationToken cancellationToken)
    {
        // A null request, null Ids and an empty list are all rejected by this single check.
        if (!(request?.Ids?.Count > 0))
        {
            return Error(400, "Ids are empty");
        }

        if (!TryGetIndex(indexName, out ClusterIndexInfo index, out ClusterSearchResponse notFound))
        {
            return notFound;
        }

        // Empty ids are dropped and duplicates are removed ordinally before hashing, so each id is
        // fetched once from the shard ClusterShardHash assigns it. For example, ["a", "a", ""]
        // yields one group holding "a".
        List<IGrouping<int, string>> groups = request.Ids
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.Ordinal)
            .GroupBy(
                x => ClusterShardHash.GetShard(x, index.ShardCount))
            .ToList();

        IEnumerable<Task<ShardAnswer>> tasks = groups
            .Select(group =>
            {
                // This is null when index.Shards has no entry for the hashed shard.
                // QueryShardAsync then has no candidates and reports shard -1 as failed.
                ShardRouting routing = index.Shards
                    .FirstOrDefault(x => x.Shard == group.Key);

                ShardGetRequest shardRequest = new ShardGetRequest
                {
                    IndexName = indexName,
                    Shard = group.Key,
                    Ids = group.ToList(),
                    Fields = request.Fields
                };

                return QueryShardAsync(
                    routing,
                    "/api/v1/cluster/internal/shard/get",
                    shardRequest,
                    () => _shardSearch.Get(shardRequest),
                    cancellationToken);
            });

        ShardAnswer[] answers = await Task
            .WhenAll(tasks)
            .ConfigureAwait(false);

        // Count is the raw id count, including blanks and duplicates, so the merger's Take never
        // cuts off found documents. With no OrderField set, hits keep shard-then-position order.
        // Only the shards that were queried count toward the total, so shards holding none of the
        // ids are not reported as failed.
        return Merge(
            answers,
            new SearchDocumentRequest
            {
                Count = request.Ids.Count
            },
            groups.Count);
    }

    /// <summary>
    /// Returns the same 404 when clustering is disabled, when the name is null and when the index
    /// is unknown.
    /// </summary>
    private bool TryGetIndex(
        string indexName,
        out ClusterIndexInfo index,
        out ClusterSearchResponse notFound)
    {
        notFound = null;
        index = null;

        if (_settings.Enabled
            && indexName is not null
            && _stateService.State.Indexes.TryGetValue(
                indexName,
                out index))
        {
            return true;
        }

        notFound = Error(
            404,
            $"Distributed index '{indexName}' does not exist");

        return false;
    }

    private async Task<ShardAnswer> QueryShardAsync<TRequest>(
        ShardRouting routing,
        string path,
        TRequest request,
        Func<string> local,
        CancellationToken cancellationToken)
    {
        // -1 appears in the error text when the routing entry is missing.
        int shard = routing?.Shard ?? -1;
        // The state is read once, so every candidate resolves its address against the same
        // snapshot.
        ClusterState state = _stateService.State;

        foreach (string nodeName in GetCandidates(routing))
        {
            // For the local copy, a null result means it could not answer, so the next candidate
            // is tried. The token cancels the Task.Run only if the work has not started yet.
            if (ClusterRouting.IsSameNode(nodeName, _settings.NodeName))
            {
                string json = await Task
                    .Run(
                        local,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (json is null)
                {
                    continue;
                }

                // JsonDocument.Parse throws on malformed output. The document belongs to the
                // answer until Merge disposes it.
                return new ShardAnswer(
                    shard,
                    JsonDocument.Parse(json),
                    error: null);
            }

            string address = ClusterRouting.ResolveAddress(
                _membership,
                state,
                nodeName);

            // A node whose address cannot be resolved is skipped in favour of the next copy.
            if (address is null)
            {
                continue;
            }

            JsonDocument answer = await _transport
                .SendAsync<TRequest, JsonDocument>(
                    address,
                    path,
                    request,
                    _settings.SearchTimeout,
                    cancellationToken)
                .ConfigureAwait(false);

            // A null reply moves on to the next copy.
            if (answer is not null)
            {
                return new ShardAnswer(
                    shard,
                    answer,
                    error: null);
            }
        }

        // Reached when every candidate failed or when there were none.
        return new ShardAnswer(
            shard,
            answer: null,
            error: $"Shard {shard}: no copy answered");
    }

    private List<string> GetCandidates(ShardRouting routing)
    {
        // Only copies that have a node name and are either primary or in sync according to
        // ClusterRouting are eligible. Null routing or null Copies gives an empty list.
        List<string> candidates = (routing?.Copies
                ?? new List<ShardCopy>())
            .Where(x => x.NodeName is not null
                && (x.IsPrimary
                    || ClusterRouting.IsInSync(x)))
            .Select(x => x.NodeName)
            .ToList();

        // With fewer than two candidates no rotation is needed, and the counter is left unchanged.
        if (candidates.Count < 2)
        {
            return candidates;
        }

        // Round-robin распределяет запросы между копиями shard-а,
        // локальная копия при этом остаётся первой.
        int start = (int)((uint)Interlocked.Increment(ref _rotation)
            % (uint)candidates.Count);

        // Rotates the list. For [A, B, C] with start 1 the order becomes [B, C, A].
        List<string> ordered = candidates
            .Skip(start)
            .Concat(candidates.Take(start))
            .ToList();

        int same = ordered.FindIndex(
            x => ClusterRouting.IsSameNode(
                x,
                _settings.NodeName));

        // Moves the local node to the front and keeps the rest in rotated order. [B, C, A] with
        // local A at index 2 becomes [A, B, C, A], and removing index 3 leaves [A, B, C].
        if (same > 0)
        {
            ordered.Insert(0, ordered[same]);
            ordered.RemoveAt(same + 1);
        }

        return ordered;
    }

    private ClusterSearchResponse Merge(
        ShardAnswer[] answers,
        SearchDocumentRequest page,
        int shardCount)
    {
        List<(int Shard, JsonDocument Answer)> successful = answers
            .Where(x => x.Answer is not null)
            .Select(x => (x.Shard, x.Answer))
            .ToList();

        List<string> errors = answers
            .Where(x => x.Error is not null)
            .Select(x => x.Error)
            .ToList();

        try
        {
            string json = ClusterSearchMerger.Merge(
                successful,
                page,
                shardCount,
                errors);

            // Returns 503 when no shard answered at all, or when any shard failed and partial
            // results are disabled. Otherwise it returns 200, even if errors appear in the body.
            // Zero shards with zero answers also yields 200.
            bool incomplete = successful.Count == 0 && shardCount > 0
                || errors.Count > 0 && !_settings.AllowPartialResults;

            return new ClusterSearchResponse
            {
                StatusCode = incomplete
                    ? 503
                    : 200,
                Json = json
            };
        }
        finally
        {
            // The merged hits point into these documents, so they are disposed only after the
            // merger has written its JSON string.
            foreach ((int _, JsonDocument answer) in successful)
            {
                answer.Dispose();
            }
        }
    }

    /// <summary>
    /// Keeps every filter and ordering option but always starts at offset 0 and asks for size hits,
    /// because paging happens after the merge.
    /// </summary>
    private static SearchDocumentRequest CopyForShards(
        SearchDocumentRequest request,
        int size)
    {
        return new SearchDocumentRequest
        {
            Query = request.Query,
            Field = request.Field,
            Fields = request.Fields,
            Ids = request.Ids,
            StartTimestamp = request.StartTimestamp,
            EndTimestamp = request.EndTimestamp,
            StartPublish = request.StartPublish,
            EndPublish = request.EndPublish,
            Order = request.Order,
            OrderField = request.OrderField,
            IsShort = request.IsShort,
            Offset = 0,
            Count = size
        };
    }

    /// <summary>
    /// The body is a JSON object carrying a single ErrorMessage property.
    /// </summary>
    private static ClusterSearchResponse Error(
        int statusCode,
        string message)
    {
        return new ClusterSearchResponse
        {
            StatusCode = statusCode,
            Json = JsonSerializer.Serialize(new
            {
                ErrorMessage = message
            })
        };
    }

    /// <summary>
    /// As constructed in this class, each answer carries either Answer or Error, never both.
    /// </summary>
    private sealed class ShardAnswer
    {
        public ShardAnswer(
            int shard,
            JsonDocument answer,
            string error)
        {
            Shard = shard;
            Answer = answer;
            Error = error;
        }

        public int Shard { get; }

        public JsonDocument Answer { get; }

        public string Error { get; }
    }
}
