/*
 * Runs a search request against one document index and turns the matched document ids into a paged
 * result of short documents. Search wraps SearchLocal in a register and release pair on the shared
 * ThreadKeyLock. SearchLocal waits for the index to be ready and has IndexSearcherProvider fill
 * and then run the root boolean query. Matches are collected in a SearchQueryContext, and
 * SearchLocal then fetches those documents and passes them to FilterResult. FilterResult applies
 * the date bounds, the field filter chain and the Offset/Size window, and it builds highlights and
 * scores. When an order field is given, it pages the ordered list instead. FillHighligh records
 * the matched terms for each field and adds to the document score.
 */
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
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bralanor.Search.Core.Searcher;

internal sealed class IndexSearcher
{
    private readonly IDocumentIndex _documentIndex;
    private readonly ILocalLogger _localLogger;
    private readonly IndexSearcherProvider _indexSearcherProvider;

    public IndexSearcher(IDocumentIndex documentIndex, IMorphology morphology, ILocalLogger localLogger)
    {
        _documentIndex = documentIndex;
        _localLogger = localLogger;
        // The provider works on the same index and logger as this searcher, and one instance is
        // reused for every search.
        _indexSearcherProvider = new IndexSearcherProvider(_documentIndex, morphology, _localLogger);
    }

    public TopFieldDocs Search(SearchQueryRequest request)
    {
        const string reason = nameof(Search);
        try
        {
            ThreadKeyLock.Instance.Register(reason, maxRegisters: 50, addRegister: true);
            return SearchLocal(request);
        }
        finally
        {
            // Release runs in finally, so the registration is undone even when SearchLocal throws.
            ThreadKeyLock.Instance.Release(reason, _localLogger);
        }
    }

    private TopFieldDocs SearchLocal(SearchQueryRequest request)
    {
        var i = 0;
        // This polls once a second. If the index never becomes ready, i reaches 5 after the sixth
        // sleep and the method throws, so it waits about six seconds in all.
        while (!_documentIndex.IsReady)
        {
            Thread.Sleep(1000);
            if (i > 4)
                throw new System.InvalidOperationException("Index is not ready  " + _documentIndex.ToString());
            i++;
        }

        var rootQuery = request.Query as BooleanQuery;

        using (var log = new TimingLog(_localLogger, "Fill search query", 1000))
        {
            // Fill runs on the query tree before the context is attached and the search is
            // executed.
            _indexSearcherProvider.Fill(rootQuery);
        }

        var requestContext = SearchQueryContext.Create(request);

        // Documents listed explicitly in request.Ids are seeded as must documents with empty term
        // lists, keyed by their internal _id. A repeated id overwrites the earlier entry.
        if (request.Ids.FastAny())
        {
            var mustDocuments = _documentIndex.Get(request.Ids);
            var mustFetchDocuments = new ConcurrentDictionary<long, FindTermResult>();

            foreach (var item in mustDocuments)
            {
                long documentId = item._id;
                var findTerm = new FindTermResult
                {
                    DocumentId = documentId,
                    TermIds = []
                };
                findTerm.Document = item;
                mustFetchDocuments[documentId] = findTerm;
            }
            requestContext.MustDocuments = mustFetchDocuments;
        }

        using (var log = new TimingLog(_localLogger, "Search", 1000))
        {
            // The context must be attached before Search runs, because the matches are read back
            // from requestContext.FoundDocuments afterwards.
            rootQuery.SearchQueryContext = requestContext;
            _indexSearcherProvider.Search(rootQuery, Occur.SHOULD, _documentIndex);
        }

        var foundDocuments = requestContext.FoundDocuments;
        // The default is an empty dictionary, so a search with no matches still returns a non-null
        // FoundDocs and TotalHits 0.
        TopFieldDocs result = new() { FoundDocs = new Dictionary<long, ShortDocs>(capacity: 0) };
        if (foundDocuments.FastAny())
        {
            // The initial capacity is the page size when one is given, otherwise the number of
            // matches.
            result.FoundDocs = new Dictionary<long, ShortDocs>(request.Size ?? foundDocuments.Count);

            var orFields = new DocumentRequest
            {
                IsShort = true,
                ArrayIds = foundDocuments.Keys.ToArray(),
                TimeStampFrom = request.StartTimestamp,
                TimeStampTo = request.EndTimestamp
            };
            

            var showHighlight = request.ShowHighlight;
            // Full short documents are fetched only when ordering, date checks, a field filter or
            // highlights need timestamps, filter fields or field terms. Otherwise only external
            // ids are fetched.
            if (!string.IsNullOrEmpty(request.OrderField) || request.NeedFilterByDateDocuments
                || request.Filter != null || showHighlight)
            {
                List<IndexDocument> indexDocuments = _documentIndex.Get(orFields);

                // TotalHits is the number of documents the fetch returned, counted before
                // FilterResult drops any of them by date or filter.
                result.TotalHits = indexDocuments.Count;
                FilterResult(request, result, indexDocuments, foundDocuments);
            }
            else
            {
                // In this branch FilterResult reads only Id and ExternalId, so an IndexDocument
                // built from the id pair is enough.
                var dictDocuments = _documentIndex.GetExternalIds(foundDocuments.Keys);
                var indexDocuments = new List<IndexDocument>(dictDocuments.Count);
                foreach ((var id, string externalId) in dictDocuments)
                {
                    indexDocuments.Add(new(externalId, id));
                }

                result.TotalHits = dictDocuments.Count;
                FilterResult(request, result, indexDocuments, foundDocuments);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the fetched documents in order, skips those that fail the date or filter checks, and
    /// builds a ShortDocs for each survivor that falls in the page window. With ordering, the
    /// window is applied after ordering instead.
    /// </summary>
    private void FilterResult(SearchQueryRequest request, TopFieldDocs result, List<IndexDocument> indexDocuments,
        IDictionary<long, FindTermResult> found)
    {
        if (result == null)
            return;
        var foundDocuments = result.FoundDocs;
        var startTimestamp = request.StartTimestamp;
        var startPublish = request.StartPublish;
        var showHighlight = request.ShowHighlight;
        var endTimestamp = request.EndTimestamp;
        var endPublish = request.EndPublish;

        var needCheckDate = request.NeedFilterByDateDocuments;
        var offset = request.Offset;
        // Addition binds tighter than ??, so this is (Offset + Size) ?? 0. For example, Offset 10
        // and Size 5 give max 15, which keeps filtered positions 10 to 14. When Size is null, max
        // is 0, but resultAllDocs is true, so the window is never checked.
        var max = request.Offset + request.Size ?? 0;
        var resultAllDocs = request.Size == null;


        int count = indexDocuments.Count;

        var containOrder = false;
        // With ordering, every filtered document must be built with highlights and a score,
        // because the page window can only be applied after ordering further down.
        if (!string.IsNullOrEmpty(request.OrderField) && request.Size != null)
        {
            containOrder = resultAllDocs = true;
            showHighlight = true;
        }

        var containFilter = request.Filter != null;
        var matched = 0;
        for (int i = 0; i < count; i++)
        {
            var indexDocument = indexDocuments[i];
            // The bounds are exclusive. With StartTimestamp 100 and EndTimestamp 200, documents
            // stamped 100 or 200 are skipped and 101 to 199 are kept. The Published checks work
            // the same way.
            if (needCheckDate)
            {
                if (startTimestamp != null && indexDocument.Timestamp <= startTimestamp)
                    continue;
                if (endTimestamp != null && indexDocument.Timestamp >= endTimestamp)
                    continue;

                if (startPublish != null && indexDocument.Published <= startPublish)
                    continue;

                if (endPublish != null && indexDocument.Published >= endPublish)
                    continue;
            }

            if (containFilter)
            {
                var containThis = false;
                var filter1 = request.Filter;
                // Filters form a chain through Next and are combined as AND. The loop stops at the
                // first failing filter, and a document without the named filter field fails at
                // once.
                do
                {
                    var toComplexField = filter1.Value;
                    var name = toComplexField.Name;
                    if (indexDocument._filterFields == null || !indexDocument._filterFields.ContainsKey(name))
                    {
                        containThis = false;
                        break;
                    }

                    var documentValue = indexDocument._filterFields[name];
                    switch (filter1.Condition)
                    {
                        case FilterCondition.Equal:
                            containThis = toComplexField.Compare(documentValue);
                            break;

                        case FilterCondition.Great:
                            containThis = toComplexField.IsGreater(documentValue);
                            break;

                        case FilterCondition.Less:
                            containThis = toComplexField.IsLess(documentValue);
                            break;

                        // Combined flags are handled here: Equal|Great uses IsGreaterOrEqual and
                        // Equal|Less uses IsLessOrEqual.
                        default:
                            if (filter1.Condition.HasFlag(FilterCondition.Equal))
                            {
                                if (filter1.Condition.HasFlag(FilterCondition.Great))
                                    containThis = toComplexField.IsGreaterOrEqual(documentValue);
                                else if (filter1.Condition.HasFlag(FilterCondition.Less))
                                {
                                    containThis = toComplexField.IsLessOrEqual(documentValue);
                                }
                            }

                            break;
                    }

                    filter1 = filter1.Next;
                } while (filter1 != null && containThis);

                if (!containThis)
                    continue;
            }

            // matched counts only documents that passed the filters above, so the page window
            // applies to filtered positions.
            var position = matched++;
            if (!resultAllDocs && (offset > position || position >= max))
                continue;


            //add
            long docId = indexDocument.Id;
            // Every fetched id is a key in found, because the fetch request was built from those
            // keys.
            var findTerm = found[docId];
            findTerm.Document = indexDocument;

            var shortDoc = new ShortDocs
            {
                Id = docId,
                ExternalId = indexDocument.ExternalId
            };
            findTerm.ShortDoc = shortDoc;

            if (showHighlight)
            {
                // Score is reset to 0 only when highlighting, so without highlights it stays null.
                shortDoc.Terms = _documentIndex.GetTerms(findTerm.TermIds);
                shortDoc.Score = 0;
                // Terms are keyed by id so that FillHighligh can look up each term's Count when
                // scoring.
                var termDistinct = shortDoc.Terms.Distinct().ToDictionary(x => x.Id);
                shortDoc.Highlights = new HighlightFieldResult
                {
                    Fields = new Dictionary<string, HighlightFieldCollection>()
                };
                var highliths = shortDoc.Highlights;
                var fields = indexDocument.Fields;
                var distinctTermIds = findTerm.TermIds.Distinct().ToList();
                if (fields != null)
                {
                    foreach (var indexField in fields)
                    {
                        var terms = indexField.Find(distinctTermIds);
                        // When the match recorded field-specific terms, only the field terms that
                        // also appear in that set are kept.
                        if (findTerm.FieldTerms != null)
                        {
                            terms = findTerm.FieldTerms.Distinct().Intersect(terms)
                                .ToList();
                        }
                        FillHighligh(shortDoc, termDistinct, highliths, indexField, terms);
                    }
                }
            }

            // In ordered mode the ShortDocs stays reachable through findTerm.ShortDoc, and the
            // ordered pass below adds it to the result.
            if (!containOrder)
                foundDocuments[docId] = shortDoc;
        }

        if(containOrder)
        {
            // Here offset and max are compared with the index in the ordered list, so the page
            // covers ordered positions rather than fetch order.
            var found1 = request.GetOrderedDocuments(found);
            if (found1 != null)
            {
                var countFound = found1.Count;
                for (int i = 0; i < countFound; i++)
                {
                    var find = found1[i];
                    if (offset > i || i >= max)
                        continue;

                    var shortDoc = find.ShortDoc;
                    var shortDocID = shortDoc.Id;
                    foundDocuments[shortDocID] = shortDoc;
                }
            }
        }
    }

    /// <summary>
    /// Adds an entry only for fields with at least one matched term. For each distinct term it adds
    /// (occurrences in field / total terms in field) / term Count to the score. For example, 2
    /// occurrences in a field of 10 terms with Count 4 add 0.05, and the amounts from all fields
    /// are summed.
    /// </summary>
    private static void FillHighligh(ShortDocs shortDoc, Dictionary<long, Term> termDict,
        HighlightFieldResult shortDocHighlights, IndexField indexField, List<IndexFieldTerm> items)
    {
        if (items.FastAny())
        {
            var fieldName = indexField._name;
            double countAllRecods = indexField._terms.Length;

            var collection = new HighlightFieldCollection();
            shortDocHighlights.Fields[fieldName] = collection;
            collection.Items = items;
            var items2 = items.GroupBy(x => x._termId).ToList();
            foreach (var grp in items2)
            {
                long termFieldId = grp.Key;
                if (termDict.ContainsKey(termFieldId))
                {
                    var termDocument = termDict[termFieldId];
                    var countTermElm = grp.Count();
                    shortDoc.Score += (countTermElm / countAllRecods) / termDocument.Count;
                }
            }
        }
    }
}
