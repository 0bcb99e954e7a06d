// Stands in for the maker's bus framework (Bralanor.Msa): the hosted service that owns the bus
// connection; registered before the other hosted services, it is stopped after them and then
// closes the connection.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Bralanor.Msa.RabbitMq.Core
{
    public sealed class RabbitMqPublishQueueWorker : IHostedService
    {
        readonly RabbitMqBus _bus;

        public RabbitMqPublishQueueWorker(RabbitMqBus bus)
        {
            _bus = bus;
        }

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _bus.Dispose();
            return Task.CompletedTask;
        }
    }
}
