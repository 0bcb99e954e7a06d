using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using TORTELIO.Storage.Server.Contracts.Locks;

namespace TORTELIO.Storage.Server.Contracts.Locks
{
    public enum ProcessType
    {
        WebServer
    }

    /// <summary>
    /// What this process is, as Startup registers it.
    /// </summary>
    public sealed class ProcessInfoParams
    {
        public ProcessInfoParams(ProcessType type)
        {
            Type = type;
        }

        public ProcessType Type { get; }
    }
}

namespace TORTELIO.Storage.Server.Services.Impl.Locks
{
    // The process registry Startup sets up: it holds what this process is; no lock, store or
    // reader of the code base asks it anything, so its host has nothing to start or stop.

    public sealed class ProcessRegistryService
    {
        public ProcessRegistryService(ProcessInfoParams info)
        {
            Info = info;
        }

        public ProcessInfoParams Info { get; }
    }

    public sealed class ProcessRegistryServiceHost : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
