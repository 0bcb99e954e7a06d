/*
 * Reorders search results by the request's OrderField, matched case-insensitively against
 * RELEVANCE, PUBLISHED and TIMESTAMP, ascending when Order is SortOrder.Asc and descending for any
 * other value. Both overloads use stable LINQ sorts, so ties keep their input order. They differ
 * on other fields: the list overload returns its input untouched, while the dictionary overload
 * returns null.
 */
using Bralanor.Search.Core.Common.Entities.Searchers;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Searcher.Entities;
using System.Collections.Generic;
using System.Linq;
namespace Bralanor.Search.Core.Indexes.Helpers;
public static class RequestExtensions
{
    /// <summary>
    /// Returns null for a null list; a null or unknown OrderField returns the same list instance,
    /// while a known field returns a new sorted List.
    /// </summary>
    public static IList<IndexDocument> GetOrderedDocuments(this SearchQueryRequest request, IList<IndexDocument> indexDocuments)
    {
        IList<IndexDocument> result = indexDocuments;
        if (result is null)
        {
            return null;
        }
        // ToUpperInvariant lets "relevance" and "Relevance" hit the same case.
        switch (request.OrderField?.ToUpperInvariant())
        {
            case "RELEVANCE":
                {
                    if (request.Order is SortOrder.Asc)
                    {
                        result = indexDocuments.OrderBy(x => x.Score).ToList();
                    }
                    else
                    {
                        result = indexDocuments.OrderByDescending(x => x.Score).ToList();
                    }
                }
                break;
            case "PUBLISHED":
                {
                    if (request.Order is SortOrder.Asc)
                    {
                        result = indexDocuments.OrderBy(x => x.Published).ToList();
                    }
                    else
                    {
                        result = indexDocuments.OrderByDescending(x => x.Published).ToList();
                    }
                }
                break;
            case "TIMESTAMP":
                {
                    if (request.Order is SortOrder.Asc)
                    {
                        result = indexDocuments.OrderBy(x => x.Timestamp).ToList();
                    }
                    else
                    {
                        result = indexDocuments.OrderByDescending(x => x.Timestamp).ToList();
                    }
                }
                break;
        }
        return result;
    }

    /// <summary>
    /// Sorts the dictionary's values and drops its keys; the caller gets null when OrderField is
    /// null or unrecognized.
    /// </summary>
    internal static IList<FindTermResult> GetOrderedDocuments(this SearchQueryRequest request, IDictionary<long, FindTermResult> found)
    {
        IList<FindTermResult> ordered = null;
        switch (request.OrderField?.ToUpperInvariant())
        {
            case "PUBLISHED":
                {
                    if (request.Order is SortOrder.Asc)
                    {
                        ordered = found.Select(x => x.Value).OrderBy(x => x.Document.Published).ToList();
                    }
                    else
                    {
                        ordered = found.Select(x => x.Value).OrderByDescending(x => x.Document.Published).ToList();
                    }
                }
                break;
            case "TIMESTAMP":
                {
                    if (request.Order is SortOrder.Asc)
                    {
                        ordered = found.Select(x => x.Value).OrderBy(x => x.Document.Timestamp).ToList();
                    }
                    else
                    {
                        ordered = found.Select(x => x.Value).OrderByDescending(x => x.Document.Timestamp).ToList();
                    }
                }
                break;
            case "RELEVANCE":
                {
                    if (request.Order is SortOrder.Asc)
                    {
                        // Entries without a ShortDoc are left out under relevance only, since the
                        // score is read from ShortDoc; the date orders keep them and read Document
                        // instead.
                        ordered = found.Select(x => x.Value).Where(s => s.ShortDoc is not null).OrderBy(x => x.ShortDoc.Score).ToList();
                    }
                    else
                    {
                        ordered = found.Select(x => x.Value).Where(s => s.ShortDoc is not null).OrderByDescending(x => x.ShortDoc.Score).ToList();
                    }
                }
                break;
        }
        return ordered;
    }
}
