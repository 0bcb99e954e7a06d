using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;
using Service.Registry.Common;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
    /// <summary>
    /// The text of documents in the Documents index of every search node (one index document per
    /// document, by its id, with the fields Name and Text); searches are run on one node. The
    /// index is made on a node that lacks it.
    /// </summary>
    public sealed class SearchDocumentService : ISearchDocumentService
    {
        private readonly IServiceRegistryFactory _serviceRegistryFactory;
        private readonly IDocumentRepository _documentRepository;
        private List<ISearchService> _searchServices;

        public SearchDocumentService(IServiceRegistryFactory serviceRegistryFactory, IDocumentRepository documentRepository)
        {
            _serviceRegistryFactory = serviceRegistryFactory;
            _documentRepository = documentRepository;
        }

        public void Indexing(DocumentInfo document, string text)
        {
            var data = new IndexDocumentData
            {
                Id = document.Id.ToString(),
                Overwrite = true,
                Timestamp = document.Timestamp,
                Fields = new List<IndexFieldData>
                {
                    new IndexFieldData("Name", document.Name ?? string.Empty),
                    new IndexFieldData("Text", text ?? string.Empty)
                }
            };
            foreach (var service in GetServices())
            {
                service.Indexing(new IndexingDocumentBulkRequest { IndexName = IndexSettings.Documents, Items = new List<IndexDocumentData> { data } });
            }
        }

        /// <summary>
        /// Documents whose name (SearchField.Name) or any field holds the words of the text; the
        /// caller checks the user's rights on them.
        /// </summary>
        public List<DocumentInfo> Search(string text, long userId, SearchField field)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<DocumentInfo>(0);
            }

            var name = field == SearchField.Name ? "Name" : "*";
            var result = GetServices().RunFunc(x => x.Search(new SearchDocumentRequest
            {
                Query = text.GetQuery(),
                IndexName = IndexSettings.Documents,
                Field = name,
                Fields = new List<string> { name, "id" },
                Count = 1000
            }));
            var ids = (result?.Hits ?? new IndexSearchResultHits[0]).Select(x => long.TryParse(x.Id, out var id) ? id : 0).Where(x => x > 0).ToList();
            return _documentRepository.GetShort(ids);
        }

        /// <summary>
        /// The nodes, each with a ready Documents index; kept once all are ready.
        /// </summary>
        private List<ISearchService> GetServices()
        {
            if (_searchServices != null)
            {
                return _searchServices;
            }

            var services = _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>();
            foreach (var service in services)
            {
                if (!service.IsExists(IndexSettings.Documents))
                {
                    service.CreateIndex(IndexSettings.Documents);
                }

                for (var i = 0; i < 100 && !service.IsReady(IndexSettings.Documents); i++)
                {
                    Thread.Sleep(100);
                }
            }

            return _searchServices = services;
        }
    }
}
