/*
 * Declares a search engine that exposes an IDocumentIndex through DocumentIndex. It indexes
 * IndexDocument arrays, looks up, checks and deletes documents by string ids, parses a query
 * string for a field into a BooleanQuery, and runs SearchQueryRequest searches. It also reports
 * state, readiness, a last-usage time and a settable busy flag, and supports clear, close, drop
 * and reindex.
 */
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Interfaces
{
    public interface ISearchServiceEngine
    {
        void Flush();
        List<string> IsExists(List<string> ids);
        List<IndexDocument> GetDocuments(List<string> ids);
        void DeleteDocuments(List<string> ids);
        SearchResult Search(Indexes.Requests.SearchQueryRequest request);
        void Index(IndexDocument[] items);
        BooleanQuery Parse(string query, string field);
        IndexRepositoryInfo GetInfo();
        bool IsReady { get; }
        IndexState State { get; }
        void Clear();
        void Close();
        void Drop();

        DateTime GetLastUsage();
        IDocumentIndex DocumentIndex { get; }
        bool IsBusy { get; set; }
        bool IsCommonField(string field);
        void AddFilter(List<DocumentFilter> items);
        void Reindex();
    }
}
