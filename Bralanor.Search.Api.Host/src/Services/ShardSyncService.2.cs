/*
 * Sends indexing requests and readiness pings to each search service host in a list through the
 * registry, and marks the hosts that answer a ping as active. The host list is held here and
 * starts empty. No method of this class adds to it, so while it is empty, Ping does nothing and
 * Indexing does nothing but still returns true.
 */
using System.Collections.Generic;
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Services
{
    /// <summary>
    /// Для синхронизации и передачи команда между сервисами поиска
    /// </summary>
    public sealed class ShardSyncService : IShardSyncService
    {
        private readonly ISearchServiceRegistry searchServiceRegistry;
        /// <summary>
        /// Indexing and Ping share this list and walk the hosts in list order.
        /// </summary>
        private List<SearchServiceHost> searchServiceHosts = new List<SearchServiceHost>();

        public ShardSyncService(ISearchServiceRegistry searchServiceRegistry)
        {
            this.searchServiceRegistry = searchServiceRegistry;
        }

        /// <summary>
        /// Рассылка запроса на индексацию
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public bool Indexing(DocumentDataIndexRequest request)
        {
            foreach (var searchServiceHost in searchServiceHosts)
            {
                // The per-host result is ignored, so Indexing returns true even when every host
                // rejects the request.
                searchServiceRegistry.Indexing(searchServiceHost, request);
            }

            return true;
        }

        /// <summary>
        /// Рассылка серисам готовности в работе
        /// </summary>
        public void Ping()
        {
            foreach (var searchServiceHost in searchServiceHosts)
            {
                var isFree = searchServiceRegistry.Ping(searchServiceHost);
                // A failed ping leaves IsActive as it was, so hosts are only ever switched on here
                // and never off.
                if (isFree)
                {
                    searchServiceHost.IsActive = true;
                }
            }
        }

        /// <summary>
        /// Синхронизация ивогда выполняющееся для проверки изменений
        /// </summary>
        public void Scan()
        {
        }

    }
}
