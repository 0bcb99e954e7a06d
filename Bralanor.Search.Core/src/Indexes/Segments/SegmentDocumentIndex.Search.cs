/*
 * Answers the read side of the segment index: searching, loading documents by id or external id,
 * counting, and reporting size and info. Every read of _sources runs under the read lock, either
 * directly or through ReadLocked, so a merge swap holding the write lock cannot change the segment
 * set during a call. Document ids are 64-bit values packing IdPrefix, a segment id and a local doc
 * number. CreateDocument builds them and TryResolve takes them apart, so ids returned by Get can
 * be passed back to GetExternalIds and Get(List<long>). The Get overloads skip deleted documents,
 * but GetExternalIds does not check deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Indexes.Segments.Querying;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes.Segments;

public sealed partial class SegmentDocumentIndex
{
    public TopFieldDocsShard Search(SearchQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A non-Boolean query is wrapped as a single MUST clause of an empty BooleanQuery.
        var query = request.Query as BooleanQuery ?? new BooleanQuery();
        // A null Query leaves the empty BooleanQuery to be searched. A BooleanQuery request is
        // used directly, not copied.
        if (request.Query != null && request.Query is not BooleanQuery)
            query.Add(request.Query, Occur.MUST);

        // One read lock covers Simplify, Fill and Execute, so all three steps see the same set of
        // sources.
        _lock.EnterReadLock();
        try
        {
            // Simplify and Fill change the query tree, so callers should not reuse the request's
            // query object afterwards.
            QueryTreeSimplifier.Simplify(query);
            IndexSearcherHelper.Fill(this, _morphology, query);
            var result = _executor.Execute(_sources, query, request, IdPrefix);
            return new TopFieldDocsShard
            {
                ShardResult = [result],
                IsReady = true
            };
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Each external id is looked up in every source, so an id that is live in two sources gives
    /// two documents. A null list gives an empty result, and null or empty ids are skipped.
    /// </summary>
    public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
    {
        var result = new List<IndexDocument>();
        ReadLocked(() =>
        {
            foreach (var id in externalIds ?? [])
            {
                if (string.IsNullOrEmpty(id))
                    continue;
                foreach (var source in _sources)
                {
                    foreach (var local in source.FindByExternalId(id))
                    {
                        if (!source.IsDeleted(local))
                            result.Add(CreateDocument(source, local));
                    }
                }
            }
        });
        return result;
    }

    /// <summary>
    /// Ids that fail TryResolve are left out. A repeated id overwrites its own key.
    /// </summary>
    public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
    {
        var result = new Dictionary<long, string>();
        ReadLocked(() =>
        {
            foreach (var id in ids ?? [])
            {
                if (!TryResolve(id, out var source, out var local))
                    continue;
                result[id] = source.GetExternalId(local);
            }
        });
        return result;
    }

    /// <summary>
    /// A top of zero or less returns an empty list.
    /// </summary>
    public IEnumerable<IndexDocument> Get(int top)
    {
        var result = new List<IndexDocument>();
        ReadLocked(() =>
        {
            foreach (var source in _sources)
            {
                // Stops at top live documents, in source order.
                for (var doc = 0; doc < source.DocCount && result.Count < top; doc++)
                {
                    if (!source.IsDeleted(doc))
                        result.Add(CreateDocument(source, doc));
                }
            }
        });
        return result;
    }

    /// <summary>
    /// Results follow the input order, and a repeated id gives the document twice.
    /// </summary>
    public IEnumerable<IndexDocument> Get(List<long> ids)
    {
        var result = new List<IndexDocument>();
        ReadLocked(() =>
        {
            foreach (var id in ids ?? [])
            {
                if (TryResolve(id, out var source, out var local) && !source.IsDeleted(local))
                    result.Add(CreateDocument(source, local));
            }
        });
        return result;
    }

    public List<IndexDocument> Get(DocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // ArrayIds takes precedence over Ids. An empty id list is not null, so it returns nothing
        // instead of the first Top documents.
        var requestIds = request.ArrayIds ?? request.Ids?.ToArray();
        var source = requestIds != null
            ? Get(requestIds.ToList())
            : Get(request.Top ?? int.MaxValue);
        // Timestamp filters are applied after loading, so with Top set fewer than Top results may
        // come back.
        return source
            .Where(x => !request.TimeStampFrom.HasValue || x.Timestamp >= request.TimeStampFrom.Value)
            .Where(x => !request.TimeStampTo.HasValue || x.Timestamp <= request.TimeStampTo.Value)
            .Where(x => !request.PublishStampFrom.HasValue || x.Published >= request.PublishStampFrom.Value)
            .Where(x => !request.PublishStampTo.HasValue || x.Published <= request.PublishStampTo.Value)
            .Take(request.Top ?? int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// LiveCount is summed under one lock, so the total comes from a single set of sources.
    /// </summary>
    public long GetCount()
    {
        long count = 0;
        ReadLocked(() =>
        {
            foreach (var source in _sources)
                count += source.LiveCount;
        });
        return count;
    }

    public List<string> Exists(IEnumerable<string> externalIds)
    {
        // Null and empty ids are dropped by Get, and duplicates are removed with ordinal
        // comparison.
        return Get(externalIds).Select(x => x.ExternalId).Distinct(StringComparer.Ordinal).ToList();
    }

    public long Sequence()
    {
        return GetCount();
    }

    /// <summary>
    /// Counts every file under the folder and all its subfolders, without taking the index lock.
    /// </summary>
    public long SizeOf()
    {
        if (!Directory.Exists(_folder))
            return 0;
        return new DirectoryInfo(_folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(x => x.Length);
    }

    public void Clear()
    {
        // Сегментный индекс не поддерживает полную очистку
    }

    /// <summary>
    /// LoadDocumentCount, UniqueCount and Total all carry the same live count. Trailing separators
    /// are trimmed first, so "data/idx/" is named "idx".
    /// </summary>
    public IndexRepositoryInfo GetIndexInfo()
    {
        long uniqueId = 0;
        // The term count sums the per-segment counts, so terms shared across segments are counted
        // more than once.
        ReadLocked(() => uniqueId = _readers.Sum(x => x.Meta.TermCount));
        var sequence = GetCount();
        return new IndexRepositoryInfo
        {
            Name = Path.GetFileName(_folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            IsReady = IsReady,
            TermCount = uniqueId,
            IndexSize = SizeOf(),
            LoadDocumentCount = sequence,
            UniqueCount = sequence,
            Total = sequence,
            State = IndexState,
            LastUsage = DateTime.UtcNow,
            ErrorMessage = ErrorMessage
        };
    }

    /// <summary>
    /// Unlike Search, this does not wrap, simplify or fill the query, so the caller must pass an
    /// already filled query. It returns the executor's result without a shard wrapper.
    /// </summary>
    internal TopFieldDocs SearchFilled(Query query, SearchQueryRequest request)
    {
        _lock.EnterReadLock();
        try
        {
            return _executor.Execute(_sources, query, request, IdPrefix);
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    private bool TryResolve(long id, out ISegmentSource source, out int local)
    {
        // The id is decoded as local doc (low 32 bits), segment id (bits 32 to 55) and prefix
        // (high 8 bits). An id with a foreign prefix is rejected.
        local = (int)(id & 0xFFFFFFFFL);
        // This comparison matches only when IdPrefix has no bits in the low 56. For example, with
        // IdPrefix 1<<56, the id (1<<56)|(3<<32)|7 resolves to segment 3, local 7.
        if ((id & ~IdPrefixMask) != IdPrefix)
        {
            source = null!;
            return false;
        }
        var segmentId = (id & IdPrefixMask) >> 32;
        // A set bit 31 makes local negative, so such ids are rejected, as are locals at or beyond
        // DocCount. Deletion is left to the caller.
        return _sourceById.TryGetValue(segmentId, out source!) && local >= 0 && local < source.DocCount;
    }

    private IndexDocument CreateDocument(ISegmentSource source, int local)
    {
        // This is the inverse of TryResolve. The cast to uint keeps the local number from
        // sign-extending into the segment bits.
        var id = IdPrefix | (source.SegmentId << 32) | (uint)local;
        return new IndexDocument(
            source.GetExternalId(local),
            id,
            new DateTime(source.GetTimestamp(local), DateTimeKind.Utc),
            new DateTime(source.GetPublished(local), DateTimeKind.Utc),
            DocumentType.Unknown);
    }
}
