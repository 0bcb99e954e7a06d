/*
 * Contract for sending pings and indexing requests out to search service hosts, plus a scan step.
 */
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Services
{
    /// <summary>
    /// Сервис синхронизации между кластерами с сервисами поиска
    /// </summary>
    public interface IShardSyncService
    {
        void Ping();

        void Scan();

        bool Indexing(DocumentDataIndexRequest request);
    }
}
