/*
 * Pings, scans, and forwards indexing requests; only indexing reports success.
 */
using Bralanor.Search.Api.Host.Controllers.Entities;

namespace Bralanor.Search.Api.Host.Services;

public interface IShardSyncService
{
    void Ping();

    void Scan();

    bool Indexing(DocumentDataIndexRequest request);

}
