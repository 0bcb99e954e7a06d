// Stands in for the maker's bus framework (Bralanor.Msa): the hosted service that starts the
// registered handlers and commands with the host and stops them with it.
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.Interfaces;
using Microsoft.Extensions.Hosting;

namespace Bralanor.Msa.RabbitMq.Core
{
    public sealed class ServiceHostProcessing : IHostedService
    {
        readonly IServiceUnitManager _manager;

        public ServiceHostProcessing(IServiceUnitManager manager)
        {
            _manager = manager;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _manager.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _manager.Stop();
            return Task.CompletedTask;
        }
    }
}
