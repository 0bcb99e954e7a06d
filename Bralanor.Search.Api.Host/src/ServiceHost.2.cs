/*
 * A hosted-service shell. It stores the injected service provider, but StartAsync and StopAsync
 * complete at once and Dispose does nothing, so registering it adds no background work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Managers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Bralanor.Search.Api.Host
{
    public sealed class ServiceHost : IHostedService, IDisposable
    {
        private readonly IServiceProvider serviceProvider;

        public ServiceHost(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Returns an already completed task, so host startup does not wait on this service.
        /// </summary>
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
}
