/*
 * Declares the document index contract: saving, fetching and deleting IndexDocument items by
 * internal long ids or external string ids, reporting state, size and counts, moving content to
 * another index or a stream, and running searches. Because IDocumentIndex inherits
 * IDocumentIndexTerm, every document index also answers term, frequency and idf queries.
 */
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;

namespace Bralanor.Search.Core.Indexes
{
    /// <summary>
    /// Because it inherits IDisposable, an index can be released with a using block as well as
    /// through Close.
    /// </summary>
    public interface IDocumentIndex : IDocumentIndexTerm, IDisposable
    {
        IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds);
        IDictionary<long, string> GetExternalIds(IEnumerable<long> ids);
        IEnumerable<IndexDocument> Get(int top);
        IEnumerable<IndexDocument> Get(List<long> ids);
        List<IndexDocument> Get(DocumentRequest request);
        long GetCount();
        void Save(IndexDocument[] items);
        void Save(List<IndexDocument> items);

        void Delete(IEnumerable<string> externalIds);
        void Drop();
        
        /// <summary>
        /// The false argument makes use of this parameterless GetIndex a compiler warning, not an
        /// error; the overload taking external ids is not marked.
        /// </summary>
        [Obsolete("will be delete in next version please use IDocumentIndexTerm",false)]
        IIndexTermDocumentContainer GetIndex();
        IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds);

        List<string> Exists(IEnumerable<string> externalIds);

        long Sequence();
        IndexState IndexState { get; }
        string ErrorMessage { get; }
        bool IsReady { get; }
        long SizeOf();

        void Clear();
        void Close();
        void Reindex();
        /// <summary>
        /// Export and CopyTo both take another IDocumentIndex as target; a second Export overload
        /// writes to a Stream, and Import reads from one.
        /// </summary>
        void Export(IDocumentIndex documentIndex);
        void CopyTo(IDocumentIndex documentIndex);
        void Stream(Stream stream,string type);
        IndexRepositoryInfo GetIndexInfo();
        void AddFilter(List<DocumentFilter> items);
        TopFieldDocsShard Search(Requests.SearchQueryRequest request);
        void Export(Stream stream);
        void Import(Stream stream);
        
        void Flush();
    }
    /// <summary>
    /// Covers term lookups by id or word plus document-frequency and idf queries. The Find
    /// overloads return results keyed by long ids, and some of them also accept an existing
    /// dictionary of the same shape.
    /// </summary>
    public interface IDocumentIndexTerm
    {
        List<Term>  GetTerms(List<long> ids);
        Term GetTerm(string word);
        List<Term> FindTerms(string word);
        void LoadTerms(List<long> termIds);
        List<long> GetExistsTermIds(List<long> termIds);
        long GetFreqOfTerms(List<long> termIds);
        double GetIdf(List<long> termIds);
        IDictionary<long, FindTermResult> Find(string field, List<long> termIds,IDictionary<long,FindTermResult> docIds);
        IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds, bool highlight);
        IDictionary<long, FindTermResult> Find(string field, List<long> termIds);
        IDictionary<long, FindTermResult> Find(List<long> termIds);
        IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds);
        IDictionary<long, FindTermResult> FindGroup(string field,List< long> termIds, List<long> termIds2);
    }

    /// <summary>
    /// A separate contract for highlight objects: matching against text or tokens, plus get, bulk
    /// add and delete by string id.
    /// </summary>
    public interface IHighlightObjectService
    {
        Common.Entities.ObjectItemMatchResult Search(string text);
        Common.Entities.ObjectItemMatchResult Search(List<Common.Interfaces.MatchWordToken> tokens);
        Common.Repositories.HighlightObjectInfo Get(string id);
        void AddRange(IEnumerable<Common.Repositories.HighlightObjectInfo> items);
        void Delete(string id);
    }
}
