/*
 * Background service that resolves ISearchServiceManager once at startup so its construction
 * happens early, logging rather than rethrowing any failure so the host keeps running.
 */
namespace Bralanor.Search.Api.Host.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Common.Interfaces;
using Core.Interfaces;
using Microsoft.Extensions.Hosting;

public sealed class IndexWarmupHostedService(
    IServiceProvider serviceProvider,
    ILocalLogger logger
) :
BackgroundService
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    private readonly ILocalLogger _logger = logger;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields first so the synchronous resolve below does not hold up host startup.
        await Task.Yield();

        try
        {
            // The instance is discarded; only the side effects of building it matter here.
            _ = _serviceProvider.GetService(typeof(ISearchServiceManager));
        }
        catch (Exception ex)
        {
            _logger?.Error(ex.Message, ex);
        }
    }
}
