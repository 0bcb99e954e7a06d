/*
 * Contract for a client of the search server's REST API: index lifecycle, status queries,
 * searching, indexing, linking and deleting documents. GetByIds is public on SearchService but is
 * not part of this interface.
 */
using Bralanor.Search.Core.Rest.Entities;

namespace Bralanor.Search.Core.Rest
{
    public interface ISearchService
    {
        string GetVersion();
        
        IndexRepositoryInfo[] GetInfo();
        
        bool IsExists(string name);

        bool IsReady(string name);

        void CreateIndex(string name);

        void Clear();
        
        IndexSearchResult Search(SearchDocumentRequest request);
        
        void Indexing(SingleDocumentRequest request);

        void LinkDocument(LinkDocumentRequest request);
        
        void DeleteDocument(DeleteDocumentRequest request);
        
        void Indexing(IndexingDocumentBulkRequest data);
    }
}
