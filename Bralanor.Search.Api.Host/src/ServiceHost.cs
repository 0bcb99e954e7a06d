/*
 * A hosted service that does nothing when started, stopped or disposed: StartAsync and StopAsync
 * complete at once, and it only keeps the service provider it was built with.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Bralanor.Search.Api.Host;

public sealed class ServiceHost : IHostedService, IDisposable
{
    private readonly IServiceProvider serviceProvider;

    // ReSharper disable once ConvertToPrimaryConstructor
    public ServiceHost(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
