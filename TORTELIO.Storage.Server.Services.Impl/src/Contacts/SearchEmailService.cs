/*
 * Turns email messages into search index documents and sends the same batch to every search
 * service the registry lists, so each node gets every document. The recreate method asks each node
 * in turn to create the messages index.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;
using Service.Registry.Common;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Services.Impl.Searcher;

namespace TORTELIO.Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// Writes the messages into the EmailMessages index of every search node from the service
    /// registry, one document per message (its id), and recreates that index on demand.
    /// </summary>
    public sealed class SearchEmailService : ISearchEmailService
    {
        private readonly IServiceRegistryFactory _serviceRegistryFactory;

        public SearchEmailService(IServiceRegistryFactory serviceRegistryFactory)
        {
            _serviceRegistryFactory = serviceRegistryFactory;
        }

        public void Indexing(List<EmailMessage> messages)
        {
            // Each document is keyed by the message id, flagged Overwrite, and stamped with the
            // message date. The field names below are the ones stored in the index.
            var documents = messages.Select(x => new IndexDocumentData
            {
                Id = x.Id.ToString(),
                Overwrite = true,
                Timestamp = x.Date,
                Fields = new List<IndexFieldData>
                {
                    new IndexFieldData { Name = "OwnerId", Value = x.OwnerId.ToString() },
                    new IndexFieldData { Name = "FolderId", Value = x.FolderId.ToString() },
                    new IndexFieldData { Name = "Subject", Value = x.Subject ?? string.Empty },
                    new IndexFieldData { Name = "From", Value = x.From?.ToString() ?? string.Empty },
                    new IndexFieldData { Name = "To", Value = string.Join(";", x.To ?? new List<string>()) },
                    new IndexFieldData { Name = "Body", Value = x.Body ?? x.HtmlBody ?? string.Empty }
                }
            }).ToList();

            // The document list is built once and sent unchanged to each node. An exception from
            // one node ends the loop before the nodes after it are reached.
            foreach (var service in _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>())
            {
                service.Save(IndexSettings.EmailMessages, documents);
            }
        }

        public void DropAndCreate()
        {
            foreach (var service in _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>())
            {
                // The same index name from IndexSettings is used here as for saving, so the
                // created index is the one that Indexing writes to.
                service.CreateIndex(IndexSettings.EmailMessages);
            }
        }
    }
}
