using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace TORTELIO.Storage.Server.Services.Impl.Federation
{
    /// <summary>
    /// Replication between federated servers, as Startup registers it; the code base names no
    /// peer, setting or data to replicate.
    /// </summary>
    public sealed class FederationReplicationService
    {
    }
}

namespace TORTELIO.Storage.Server.Api.Host.Services.Impl
{
    // Hosted services Startup adds whose work the code base does not hold (no federation peers;
    // user actions are written when they are saved): they start and stop at once.

    public sealed class FederationReplicationServiceHost : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public sealed class UserActionServiceHost : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
