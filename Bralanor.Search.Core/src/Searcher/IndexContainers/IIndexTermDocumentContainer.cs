/*
 * Declares a container of per-term document lists keyed by long term ids. Terms and new documents
 * are added, then looked up for counts, frequency and idf, or searched with Find, whose results
 * are keyed by long ids. WasChanged and InMemoryTermCount report its state, and Set takes a long
 * count.
 */
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    public interface IIndexTermDocumentContainer
    {
        long Count { get; }
        long InMemoryTermCount { get; }
        bool WasChanged { get; }
        void AddTerms(List<TermDocumentContainer> items);
        void AddNewDocuments(List<IndexDocument> indexDocuments);
        bool ContainsTerm(long termId);
        long GetDocCountForTerm(long termId);
        long GetTermFreq(long termId);
        double GetIdf(long termId);
        Dictionary<long, FindTermResult> Find(List<long> termIds);
        Dictionary<long, FindTermResult> Find(List<long> termIds, List<long> termIds2);
        List<TermDocumentContainer> Get(List<long> termIds);
        IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds);
        void Close();
        void Set(long count);
    }
}
