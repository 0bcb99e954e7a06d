/*
 * Wraps an IDocumentIndex repository and forwards existence checks, reads, deletes, saves, flushes
 * and management calls to it, stamping a last-usage time on many of them. Search runs the
 * repository query, then MapSearchFull merges the per-shard hits into one ordered page. It builds
 * light documents from the hit data, or loads stored documents through a DocumentRequest made by
 * GetRequest. Parse turns query text into a BooleanQuery through a shared, locked cache of parsed
 * group containers. GetInfo adds the last-usage stamp to the repository's index info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Queries;
using Bralanor.Search.Core.Queries.Containers;
using Bralanor.Search.Core.Queries.Helpers;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core;

public class SearchServiceEngine: ISearchServiceEngine
{
    private readonly IDocumentIndex _repository;
    /// <summary>
    /// Keyed by the uppercased query followed by the field name, so query "cat" on field "title"
    /// gives "CATtitle". It is shared by all callers and only touched inside the lock in Parse.
    /// </summary>
    private readonly Dictionary<string, GroupContainer> _cache;
    /// <summary>
    /// Written without a lock. It is read back by GetInfo and GetLastUsage.
    /// </summary>
    private DateTime _lastUsage;

    public SearchServiceEngine(IDocumentIndex repository)
    {
        _cache = new Dictionary<string, GroupContainer>();
        _repository = repository;
        SetLastUsage();
    }

    public List<string> IsExists(List<string> ids)
    {
        SetLastUsage();
        return _repository.Exists(ids);
    }

    /// <summary>
    /// Get documents from search engine
    /// Full documents with fields and terms
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    public List<IndexDocument> GetDocuments(List<string> ids)
    {
        // The result is materialised into a list so that the term words filled in below are on the
        // same objects that are returned.
        var documents = _repository.Get(ids).ToList();

        if (documents.FastAny())
        {
            foreach (var document in documents)
            {
                if (document._fields.FastAny())
                {
                    foreach (var field in document._fields)
                    {
                        if (field.Terms.FastAny())
                        {
                            foreach (var term in field.Terms)
                            {
                                var iterm = term;
                                // This makes one repository lookup per term, each with a single-id
                                // list. If the lookup returns null or no match, _word is set to
                                // null.
                                iterm._word = _repository.GetTerms(new List<long> { term._termId })?.FirstOrDefault()?.Value;
                            }
                        }
                    }
                }
            }
        }

        return documents;
    }

    public void DeleteDocuments(List<string> ids)
    {
        _repository.Delete(ids);
    }

    public SearchResult Search(SearchQueryRequest request)
    {
        SetLastUsage();

        var results = _repository.Search(request);

        // When the repository reports the result as not ready, nothing is mapped and the result
        // carries only the request.
        if (results.IsReady == false)
        {
            return new SearchResult { Request = request };
        }

        return MapSearchFull(request, results);
    }

    public void Flush()
    {
        SetLastUsage();
        _repository.Flush();
    }

    public void Index(IndexDocument[] items)
    {
        SetLastUsage();
        _repository.Save(items);
    }

    public BooleanQuery Parse(string query, string field)
    {
        // Null or empty text returns an empty query without touching the cache or the usage stamp.
        if (string.IsNullOrEmpty(query))
        {
            return new BooleanQuery();
        }
        
        SetLastUsage();
        // Uppercasing makes cache hits ignore the letter case of the query, and the parser
        // receives the uppercased text.
        var q = query.ToUpperInvariant();
        var key = q + field;

        GroupContainer items = null;

        lock (_cache)
        {
            if (!_cache.ContainsKey(key))
            {
                var parser = new QueryParser();
                items = parser.Parse(q, field);
            }
            else
            {
                items = _cache[key];
            }

            // Once the cache holds more than 10,000 entries it is emptied wholesale. The current
            // item is stored after clearing, so it survives.
            if (_cache.Count > 10_000)
            {
                _cache.Clear();
            }

            _cache[key] = items;
        }

        // The cast yields null if the helper builds a query that is not a BooleanQuery.
        var result = SearchQueryParserHelper.GetQuery(items, field) as BooleanQuery;

        SetLastUsage();

        return result; 
    }

    public IndexRepositoryInfo GetInfo()
    {
        var result = _repository.GetIndexInfo();
        result.LastUsage = _lastUsage;
        return result;
    }

    private IEnumerable<T> GetPage<T>(IEnumerable<T> elements, int offset, int size)
    {
        // With offset 20 and size 10 this yields the 21st to 30th elements.
        return elements.Skip(offset).Take(size);
    }

    public SearchResult MapSearchFull(SearchQueryRequest request, TopFieldDocsShard top)
    {
        SetLastUsage();
        var result = new SearchResult { Request = request, Terms = new Dictionary<string, List<Term>>(), IsReady = top.IsReady };
        int total = 0;

        foreach (var item in top.ShardResult)
        {
            if (item.FoundDocs.FastAny())
            {
                var req = GetRequest(request, item);
                // On the short path without highlights, documents are built only from the hit's
                // ExternalId, Id and score, and the repository is not read.
                if ((request.IsShort == true) && (! request.ShowHighlight))
                {
                    total += item.TotalHits;
                    foreach (var doc in item.FoundDocs.Values)
                    {
                        var itemDoc = new IndexDocument(doc.ExternalId, doc.Id)
                        {
                            _score = doc.Score
                        };

                        result.Documents.Add(itemDoc);
                    }

                    continue;
                }
                
                var documents = _repository.Get(req);
                if (documents != null)
                {
                    // A shard's hit count is added only when its documents load. A null load drops
                    // both its hits and its count.
                    total += item.TotalHits;
                    foreach (var doc in documents)
                    {
                        result.Documents.Add(doc);
                        // Scores are copied from the shard hits by matching the document _id
                        // against the hit keys. Loaded documents with no matching hit keep their
                        // own score.
                        if (item.FoundDocs.ContainsKey(doc._id))
                        {
                            var orig = item.FoundDocs[doc._id];
                            doc._score = orig.Score;
                        }
                    }

                    if (request.ShowHighlight)
                    {
                        // Highlight data is keyed by external id and taken from every hit in the
                        // shard, including hits whose documents did not load.
                        foreach (var doc in item.FoundDocs.Values)
                        {
                            result.Terms[doc.ExternalId] = doc.Terms;
                            result.Highlights[doc.ExternalId] = doc.Highlights;
                            result.Score[doc.ExternalId] = doc.Score;
                        }
                    }
                }
            }
        }

        // Ordering runs on the merged list from all shards, so the offset and size below apply
        // across shards rather than per shard.
        result.Documents = request.GetOrderedDocuments(result.Documents);

        // Size defaults to 100 when null. For example, shards reporting 30 and 50 hits give
        // TotalHits 80, while ScoreDocs counts only the documents on the page.
        var temp = GetPage(result.Documents, request.Offset, request.Size ?? 100).ToList();
        // The page sets TotalHits and ScoreDocs and replaces Documents, even when it is empty.
        result.TotalHits = total;
        result.Documents = temp;
        result.ScoreDocs = temp.Count;

        return result;
    }

    private DocumentRequest GetRequest(SearchQueryRequest request, TopFieldDocs item)
    {
        // A non-null Fields list whose entries are all common fields sets this to true, and an
        // empty non-null list also passes All. A set IsShort value then overrides both checks.
        bool isIndex = request.Fields.FastAny();
        if (request.Fields is { } && request.Fields.All(x => IsCommonField(x)))
        {
            isIndex = true;
        }

        if (request.IsShort.HasValue)
        {
            isIndex = request.IsShort.Value;
        }

        var result = new DocumentRequest
        {
            IsShort = isIndex,
            Ids = item.FoundDocs.Select(x => x.Key).ToList(),
            Shard = item.Shard,
            TimeStampFrom = request.StartTimestamp,
            TimeStampTo = request.EndTimestamp
        };

        return result;
    }

    #region Tools

    private void SetLastUsage()
    {
        _lastUsage = DateTime.UtcNow;
    }

    public bool IsCommonField(string field)
    {
        // The match ignores letter case, so "Id", "timestamp" and "PUBLISHED" all return true.
        if (string.IsNullOrEmpty(field)) return false;

        switch (field.ToUpperInvariant())
        {
            case "ID":
                return true;
            case "TIMESTAMP":
                return true;
            case "PUBLISHED":
                return true;
        }

        return false;
    }

    #endregion

    #region IIndex

    public bool IsReady => _repository.IsReady;

    public IndexState State => _repository.IndexState;

    public void Clear()
    {
        _repository.Clear();
    }

    public void Close()
    {
        // Close is forwarded only when the state is Ready and its numeric value is greater than 1.
        // In any other state the call does nothing.
        if ((int)_repository.IndexState > 1 && _repository.IndexState == IndexState.Ready)
        {
            _repository.Close();
        }
    }

    public void Drop()
    {
        _repository.Drop();
    }

    public DateTime GetLastUsage()
    {
        return _lastUsage;
    }

    public IDocumentIndex DocumentIndex => _repository;

    /// <summary>
    /// A plain settable flag that no code in this class reads or writes.
    /// </summary>
    public bool IsBusy { get; set; }

    #endregion

    #region Management

    public void AddFilter(List<DocumentFilter> items)
    {
        _repository.AddFilter(items);
    }

    public void Reindex()
    {
        _repository.Reindex();
    }
    
    #endregion
}
