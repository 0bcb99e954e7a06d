using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace TORTELIO.Sso.Api.Host.Services;

/// <summary>
/// The user-action hosted service Startup adds. User actions are written when they are saved
/// (IUserActionService), so it has no work of its own: it starts and stops at once.
/// </summary>
public sealed class UserActionServiceHost : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
