/*
 * Runs a boolean query against a document index and turns the matched document ids into a page of
 * ShortDocs inside a TopFieldDocs. Search wraps SearchLocal in a SearchLockAsyncHelper
 * registration; SearchLocal waits for the index, has the provider fill and then execute the query,
 * and reads SearchQueryContext.FoundDocuments. SearchLocal then picks how much document data to
 * load (external ids only, short documents, or just ids when deferred) and hands the list to
 * FilterResult for date and field filters, the Offset/Size window, highlights and scores.
 * FillHighligh, ComputeScore and AddFieldScore share one per-field score formula. The
 * FindTermResult objects in the found map carry each document's ShortDoc from the filtering pass
 * to the ordered paging pass.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher;

internal sealed class IndexSearcher
{
    private readonly IDocumentIndex _documentIndex;
    /// <summary>
    /// May be null; it is passed as is to TimingLog and to the provider.
    /// </summary>
    private readonly ILocalLogger _localLogger;
    /// <summary>
    /// Built over the same index and morphology; SearchLocal calls its Fill before its Search on
    /// every query.
    /// </summary>
    private readonly IndexSearcherProvider _indexSearcherProvider;

    public IndexSearcher(IDocumentIndex documentIndex, IMorphology morphology, ILocalLogger localLogger = null)
    {
        _documentIndex = documentIndex;
        _localLogger = localLogger;
        _indexSearcherProvider = new IndexSearcherProvider(_documentIndex, morphology, _localLogger);
    }

    /// <summary>
    /// Search in index
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public TopFieldDocs Search(SearchQueryRequest request)
    {
        // Blocks synchronously on the async registration; the finally releases it even when
        // SearchLocal throws, so each Register is paired with one Release.
        SearchLockAsyncHelper.Register().GetAwaiter().GetResult();
        try
        {
            return SearchLocal(request);
        }
        finally
        {
            SearchLockAsyncHelper.Release();
        }
    }

    private TopFieldDocs SearchLocal(SearchQueryRequest request)
    {
        var index = 0;
        // Polls once a second: if the index never becomes ready, it sleeps six times (counter 0
        // through 5) and throws on the sixth pass, about six seconds in.
        while (!_documentIndex.IsReady)
        {
            Thread.Sleep(1000);
            if (index > 4)
            {
                throw new InvalidOperationException("Index is not ready  " + _documentIndex.ToString());
            }
            index += 1;
        }
        //Create query
        var query = request.Query as BooleanQuery;
        // Fill must run before Search on the same query; the timing block only measures it.
        using (var timingLog = new TimingLog(_localLogger, "Fill search query"))
        {
            _indexSearcherProvider.Fill(query);
        }
        var context = SearchQueryContext.Create(request);
        // With explicit ids, each requested document is preloaded into MustDocuments with an empty
        // TermIds list and the loaded document attached.
        if (request.Ids.FastAny())
        {
            var documents = _documentIndex.Get(request.Ids);
            var ids = new ConcurrentDictionary<long, FindTermResult>();
            foreach (var doc in documents)
            {
                var id = doc._id;
                var findTermResult = new FindTermResult { DocumentId = id, TermIds = new List<long>() };
                findTermResult.Document = doc;
                ids[id] = findTermResult;
            }
            context.MustDocuments = ids;
        }
        using (var timingLog = new TimingLog(_localLogger, "Search"))
        {
            // The context is attached before Search so the provider writes its matches into
            // context.FoundDocuments, which is read right after.
            query.SearchQueryContext = context;
            _indexSearcherProvider.Search(query, Entities.Occur.SHOULD, _documentIndex);
        }

        var findedDocuments = context.FoundDocuments;

        //Top documents by request
        var shard = new TopFieldDocs()
        {
            FoundDocs = findedDocuments.FastAny() ? new Dictionary<long, ShortDocs>(request.Size ?? findedDocuments.Count) : new Dictionary<long, ShortDocs>(0)
        };
        // Capacity is Size when given, else the match count; one of the three branches below fills
        // the map.
        if (findedDocuments.FastAny())
        {
            var documentRequest = new DocumentRequest
            {
                IsShort = true,
                ArrayIds = findedDocuments.Keys.ToArray(),
                TimeStampFrom = request.StartTimestamp,
                TimeStampTo = request.EndTimestamp
            };
            var isHighlight = request.ShowHighlight;
            // Ordering, date filtering or a field filter all need document fields, which rules out
            // the id-only fast path below.
            var needFilterByDocument = !string.IsNullOrEmpty(request.OrderField) || request.NeedFilterByDateDocuments || request.Filter != null;

            // Fast path: deleted ids are dropped here, in the key order of FoundDocuments, without
            // loading documents.
            if (needFilterByDocument is false && _documentIndex is IDeletedDocumentFilter deleteFilter)
            {
                var activeIds = new List<long>(findedDocuments.Count);
                foreach (var id in findedDocuments.Keys)
                {
                    if (deleteFilter.IsDeleted(id) is false)
                    {
                        activeIds.Add(id);
                    }
                }
                // Only the first Offset+Size ids can reach the page; for example, 10 active ids
                // with Offset 2 and Size 3 give windowCount 5, and FilterResult later keeps
                // positions 2 to 4.
                var windowCount = request.Size is null ? activeIds.Count : (int)Math.Min((long)activeIds.Count, request.Offset + request.Size.Value);
                // The list is reused unchanged when the window already covers every id.
                var sliceIds = windowCount == activeIds.Count ? activeIds : activeIds.GetRange(0, windowCount);

                // Returns before any document or external-id lookup; the window's ShortDocs,
                // including those before Offset, carry only Id, and ExternalIdsDeferred is set.
                if (request.DeferExternalIds && isHighlight is false)
                {
                    foreach (var id in sliceIds)
                    {
                        shard.FoundDocs[id] = new ShortDocs { Id = id };
                    }
                    shard.TotalHits = activeIds.Count;
                    shard.ExternalIdsDeferred = true;
                    return shard;
                }

                List<IndexDocument> orderedDocuments;
                if (isHighlight is false)
                {
                    // Ids with no external id are left out, so later positions seen by
                    // FilterResult move down by one for each missing id.
                    var externalIds = _documentIndex.GetExternalIds(sliceIds);
                    var documents = new List<IndexDocument>(sliceIds.Count);
                    foreach (var id in sliceIds)
                    {
                        if (externalIds.TryGetValue(id, out var externalId))
                        {
                            documents.Add(new IndexDocument(externalId, id));
                        }
                    }
                    orderedDocuments = documents;
                }
                else
                {
                    // Highlighting needs document fields, so the window is loaded as short
                    // documents within the timestamp range.
                    orderedDocuments = _documentIndex.Get(new  DocumentRequest
                    {
                        IsShort = true,
                        ArrayIds = sliceIds.ToArray(),
                        TimeStampFrom = request.StartTimestamp,
                        TimeStampTo = request.EndTimestamp
                    });
                }

                // TotalHits counts every non-deleted match, not just the window.
                shard.TotalHits = activeIds.Count;
                FilterResult(request, shard, orderedDocuments, findedDocuments);
            }
            else if (needFilterByDocument || isHighlight)
            {
                    // Loads every matched document; TotalHits is the loaded count, taken before
                    // FilterResult drops any document by date or field filter.
                    var dbDocuments = _documentIndex.Get(documentRequest);
                    shard.TotalHits = dbDocuments.Count;
                    FilterResult(request, shard, dbDocuments, findedDocuments);
            }
            else
            {
                // With no deleted-document filter and nothing needing fields, only external ids
                // are fetched for all matches; matches without one are dropped and not counted.
                var externalIdsOnly = _documentIndex.GetExternalIds(findedDocuments.Keys);
                var documents = new List<IndexDocument>(externalIdsOnly.Count);
                foreach (var pair in externalIdsOnly)
                {
                    documents.Add(new IndexDocument(pair.Value, pair.Key));
                }
                shard.TotalHits = externalIdsOnly.Count;
                FilterResult(request, shard, documents, findedDocuments);
            }
        }
        return shard;
    }

    /// <summary>
    /// Walks indexDocuments in order, drops those failing the date range or the filter chain, and
    /// writes ShortDocs for the kept ones into result.FoundDocs; found must hold a FindTermResult
    /// for every document id.
    /// </summary>
    private void FilterResult(SearchQueryRequest request, TopFieldDocs result, List<IndexDocument> indexDocuments, IDictionary<long, FindTermResult> found)
    {
        if (result is null)
        {
            return;
        }
        var foundedShortDocuments = result.FoundDocs;
        var startTimestamp = request.StartTimestamp;
        var startPublish = request.StartPublish;
        var isHighlight = request.ShowHighlight;
        var endTimestamp = request.EndTimestamp;
        var endPublish = request.EndPublish;
        var needFilterByDocument = request.NeedFilterByDateDocuments;
        var start = request.Offset;
        // ?? binds looser than +, so stop is Offset+Size, or 0 when Size is null; in that case
        // isHighlightResult is true and the window check is bypassed.
        var stop = request.Offset + request.Size ?? default;
        var isHighlightResult = request.Size is null;
        var count = indexDocuments.Count;
        var isPagingOrder = false;
        // Ordered paging: every passing document is materialized, then sorted by
        // GetOrderedDocuments, and only the ordered window is published after the loop.
        if (!string.IsNullOrEmpty(request.OrderField) && request.Size is { })
        {
            isPagingOrder = true;
            isHighlightResult = true;
        }
        // Relevance ordering without highlight: the score is computed
        // directly instead of through the highlight path.
        var canReuseComputedScore =
            isHighlight is false &&
            string.Equals(request.OrderField, "RELEVANCE", StringComparison.OrdinalIgnoreCase);
        var hasFilter = request.Filter is not null;

        for (int index = 0; index < count; index++)
        {
            var doc = indexDocuments[index];
            // Bounds are exclusive: with startTimestamp 10 and endTimestamp 20, documents stamped
            // 10 or 20 are skipped and 11 to 19 pass; Published is checked the same way.
            if (needFilterByDocument)
            {
                if (startTimestamp.HasValue && doc.Timestamp <= startTimestamp.Value)
                {
                    continue;
                }
                if (endTimestamp.HasValue && doc.Timestamp >= endTimestamp.Value)
                {
                    continue;
                }
                if (startPublish.HasValue && doc.Published <= startPublish.Value)
                {
                    continue;
                }
                if (endPublish.HasValue && doc.Published >= endPublish.Value)
                {
                    continue;
                }
            }

            if (hasFilter)
            {
                var filterMatch = false;
                var currentFilter = request.Filter;
                // The filters form a chain through Next and are combined with AND: a missing field
                // or the first mismatch ends the loop with filterMatch false.
                do
                {
                    var field = currentFilter!.Value;
                    var fieldName = field.Name;
                    if (doc._filterFields is null || doc._filterFields.ContainsKey(fieldName) is false)
                    {
                        filterMatch = false;
                        break;
                    }
                    var currentValue = doc._filterFields[fieldName];
                    switch (currentFilter.Condition)
                    {
                        case FilterCondition.Equal:
                            filterMatch = field.Compare(currentValue);
                            break;
                        case FilterCondition.Great:
                            filterMatch = field.IsGreater(currentValue);
                            break;
                        case FilterCondition.Less:
                            filterMatch = field.IsLess(currentValue);
                            break;
                        default:
                            // Combined flags: Equal with Great uses IsGreaterOrEqual, checked
                            // before Equal with Less, which uses IsLessOrEqual.
                            if (currentFilter.Condition.HasFlag(FilterCondition.Equal))
                            {
                                if (currentFilter.Condition.HasFlag(FilterCondition.Great))
                                {
                                    filterMatch = field.IsGreaterOrEqual(currentValue);
                                }
                                else if (currentFilter.Condition.HasFlag(FilterCondition.Less))
                                {
                                    filterMatch = field.IsLessOrEqual(currentValue);
                                }
                            }
                            break;
                    }
                    currentFilter = currentFilter.Next;
                }
                while (currentFilter is not null && filterMatch);

                if (filterMatch is false)
                {
                    continue;
                }
            }

            // index is the position in indexDocuments and also counts documents skipped by the
            // filters above; for example, start 2 and stop 5 keep positions 2, 3 and 4.
            if (isHighlightResult || start <= index && index < stop)
            {
                var id = doc.Id;
                var foundTermResult = found[id];
                // Attaching doc and ShortDoc to the shared FindTermResult lets the ordered pass
                // after the loop reach the same ShortDocs.
                foundTermResult.Document = doc;
                var shortDoc = new ShortDocs { Id = id, ExternalId = doc.ExternalId };
                foundTermResult.ShortDoc = shortDoc;
                if (isHighlight)
                {
                    shortDoc.Terms = _documentIndex.GetTerms(foundTermResult.TermIds);
                    // Starting at 0 rather than null makes FillHighligh add each field's score.
                    shortDoc.Score = 0;
                    // TryAdd keeps the first Term for a repeated id.
                    var termDict = new Dictionary<long, Term>(shortDoc.Terms.Count);
                    foreach (var term in shortDoc.Terms)
                    {
                        termDict.TryAdd(term.Id, term);
                    }
                    shortDoc.Highlights = new HighlightFieldResult { Fields = new Dictionary<string, HighlightFieldCollection>() };
                    var result1 = shortDoc.Highlights;
                    var indexFields = doc.Fields;
                    var termIdsIndexed = foundTermResult.TermIds.Distinct().ToList();
                    if (indexFields != null)
                        foreach (var indexField in indexFields)
                        {
                            // With FieldTerms set, only matches also present in FieldTerms are
                            // kept; Intersect yields the FieldTerms items, distinct under
                            // FieldTermComparer.
                            var listIndexFieldTerms = indexField.Find(termIdsIndexed);
                            if (foundTermResult.FieldTerms != null)
                            {
                                listIndexFieldTerms = foundTermResult.FieldTerms.Intersect(listIndexFieldTerms, FieldTermComparer.Instance).ToList();
                            }
                            FillHighligh(shortDoc, termDict, result1, indexField, listIndexFieldTerms);
                        }
                }
                else if (canReuseComputedScore)
                {
                    // Uses the same per-field formula as the highlight path but builds neither
                    // Terms nor Highlights.
                    shortDoc.Score = ComputeScore(doc, foundTermResult);
                }
                // Skip late materialization when paginating over an ordered
                // result set, since we repopulate foundedShortDocuments from
                // foundTermResult.ShortDoc later.
                if (!isPagingOrder)
                {
                    foundedShortDocuments[id] = shortDoc;
                }
            }
        }
        // Publishes only ordered positions start to stop-1 from GetOrderedDocuments, reading each
        // ShortDoc set in the loop above.
        if (isPagingOrder)
        {
            var orderedList = request.GetOrderedDocuments(found);
            if (orderedList != null)
            {
                var foundCount = orderedList.Count;
                var offset = 0;
                while (offset < foundCount)
                {
                    var foundTermResult = orderedList[offset];
                    if (start <= offset && offset < stop)
                    {
                        var shortDoc = foundTermResult.ShortDoc!;
                        foundedShortDocuments[shortDoc.Id] = shortDoc;
                    }
                    offset++;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing for an empty item list, so fields without matches get no highlight entry;
    /// otherwise it fills missing words from termDict, stores the items under the field name, and
    /// adds the field's score when Score has a value.
    /// </summary>
    private static void FillHighligh(ShortDocs shortDoc, Dictionary<long, Term> termDict, HighlightFieldResult shortDocHighlights, IndexField indexField, List<IndexFieldTerm> items)
    {
        if (items.FastAny())
        {
            var name = indexField._name;
            var fieldTermCount = indexField.TermCount;
            foreach (var item in items)
            {
                // Words already set on an item are kept.
                if (item._word is null && termDict.TryGetValue(item._termId, out var term))
                {
                    item._word = term.Value;
                }
            }
            var detail = new HighlightFieldCollection();
            // A field name seen twice overwrites the earlier entry.
            shortDocHighlights.Fields[name] = detail;
            detail.Items = items;
            if (shortDoc.Score.HasValue)
            {
                var totalScore = shortDoc.Score.Value;
                AddFieldScore(ref totalScore, fieldTermCount, termDict, items);
                shortDoc.Score = totalScore;
            }
        }
    }

    /// <summary>
    /// Computes a match-strength score for a result without touching the
    /// Highlights/Terms path. Walks each indexed field once, accumulates
    /// (term match count / field term count / corpus term count) per
    /// distinct term, and sums.
    /// </summary>
    private double ComputeScore(IndexDocument doc, FindTermResult findTermResult)
    {
        // Returns 0 when the document has no fields or no matched term ids.
        double score = 0;
        var indexFields = doc.Fields;
        if (indexFields is null || !findTermResult.TermIds.FastAny())
        {
            return score;
        }

        var terms = _documentIndex.GetTerms(findTermResult.TermIds);
        var termDict = new Dictionary<long, Term>(terms.Count);
        foreach (var term in terms)
        {
            termDict.TryAdd(term.Id, term);
        }
        // Term ids are made distinct before Find; repeated occurrences within a field are still
        // counted by AddFieldScore.
        var termIdsIndexed = findTermResult.TermIds.Distinct().ToList();

        foreach (var indexField in indexFields)
        {
            var listIndexFieldTerms = indexField.Find(termIdsIndexed);
            if (findTermResult.FieldTerms != null)
            {
                listIndexFieldTerms = findTermResult.FieldTerms.Intersect(listIndexFieldTerms, FieldTermComparer.Instance).ToList();
            }
            if (listIndexFieldTerms.FastAny())
            {
                AddFieldScore(ref score, indexField.TermCount, termDict, listIndexFieldTerms);
            }
        }

        return score;
    }

    /// <summary>
    /// Two field terms are equal when term id, position, start index and length all match; the hash
    /// leaves out length, which still gives equal items equal hashes.
    /// </summary>
    private sealed class FieldTermComparer : IEqualityComparer<IndexFieldTerm>
    {
        public static readonly FieldTermComparer Instance = new();

        public bool Equals(IndexFieldTerm? x, IndexFieldTerm? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x is null || y is null)
            {
                return false;
            }
            return x._termId == y._termId && x._position == y._position && x._startIndex == y._startIndex && x._length == y._length;
        }

        public int GetHashCode(IndexFieldTerm obj)
        {
            return obj is not null ? HashCode.Combine(obj._termId, obj._position, obj._startIndex) : 0;
        }
    }

    /// <summary>
    /// Counts occurrences per term id, then adds count / field term count / term.Count for each id
    /// found in termDict; for example, a term seen 2 times in a 20-term field with Count 50 adds
    /// 2/20/50 = 0.002, and ids missing from termDict add nothing.
    /// </summary>
    private static void AddFieldScore(ref double score, double termCount, Dictionary<long, Term> termDict, List<IndexFieldTerm> items)
    {
        var dictFieldTerms = new Dictionary<long, int>();
        var fieldTermIds = new List<long>();
        foreach (var item in items)
        {
            // GetValueRefOrAddDefault adds a zero entry on first sight and returns a reference, so
            // the increment needs one lookup; exists being false records the id once, in
            // first-seen order.
            ref int count = ref CollectionsMarshal.GetValueRefOrAddDefault(dictFieldTerms, item._termId, out bool exists);
            if (!exists)
            {
                fieldTermIds.Add(item._termId);
            }
            count += 1;
        }
        foreach (var id in fieldTermIds)
        {
            if (termDict.TryGetValue(id, out var term))
            {
                score += dictFieldTerms[id] / termCount / term.Count;
            }
        }
    }

}
