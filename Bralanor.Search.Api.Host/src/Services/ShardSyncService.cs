/*
 * Sends indexing requests and pings to every search host in its list through
 * ISearchServiceRegistry. With an empty list both loops do nothing and Indexing still returns
 * true. Ping only ever sets IsActive to true, so a failed ping leaves an earlier true value in
 * place.
 */
using Bralanor.Search.Api.Host.Controllers.Entities;
using Bralanor.Search.Core.Common.Extensions;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Services;

public sealed class ShardSyncService(
    ISearchServiceRegistry searchServiceRegistry) : IShardSyncService
{
    private readonly ISearchServiceRegistry searchServiceRegistry = searchServiceRegistry;
    private List<SearchServiceHost> searchServiceHosts = [];

    #region Indexes

    public bool Indexing(DocumentDataIndexRequest request)
    {
        foreach (var serviceHost in searchServiceHosts)
        {
            // The registry's result is not checked, so the true returned below does not depend on
            // whether any host accepted the request.
            searchServiceRegistry.Indexing(serviceHost, request);
        }
        return true;
    }

    #endregion

    public void Ping()
    {
        foreach (var serviceHost in searchServiceHosts)
        {
            var isActive = searchServiceRegistry.Ping(serviceHost);
            if (isActive) serviceHost.IsActive = true;
        }
    }
}
