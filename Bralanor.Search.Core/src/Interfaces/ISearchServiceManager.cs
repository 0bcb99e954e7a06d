/*
 * Declares a manager that resolves engines by name, with Get returning a list and init defaulting
 * to true. It creates named or in-memory engines, drops or clears them, and routes delete, get and
 * search requests.
 */
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Entities;

namespace Bralanor.Search.Core.Interfaces
{
    public interface ISearchServiceManager
    {
        List<ISearchServiceEngine> Get(string name, bool init = true);
        ISearchServiceEngine Create(string name);
        bool IsConverting(string name);
        ISearchServiceEngine CreateInMemory();
        void Drop(string name);
        void Clear();
        object GetInfo();
        void Delete(DeleteDocumentRequest request);
        SearchResult Get(GetDocumentRequest request);
        SearchResult Search(SearchDocumentRequest data);
    }
}
