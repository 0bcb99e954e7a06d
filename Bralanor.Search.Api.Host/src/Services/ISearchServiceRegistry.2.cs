/*
 * Contract for dealing with a single search service host: registering it, checking that it
 * answers, and sending it an indexing request.
 */
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Services
{
    public interface ISearchServiceRegistry
    {
        SearchServiceHost Register(SearchServiceHost serviceHost);

        bool Ping(SearchServiceHost serviceHost);

        bool Indexing(SearchServiceHost serviceHost, DocumentDataIndexRequest request);
    }

}
