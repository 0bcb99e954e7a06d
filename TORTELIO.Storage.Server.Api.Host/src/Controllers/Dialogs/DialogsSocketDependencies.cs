using System;
using Microsoft.Extensions.Logging;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Dialogs
{
    /// <summary>
    /// What the dialogs socket needs from the dialogs service: the registry the EventDispatcher
    /// sends to, and presence.
    /// </summary>
    public sealed class DialogsSocketDependencies
    {
        public DialogsSocketDependencies(IConnectionRegistry connections, IPeopleService people, ILogger<DialogsSocketController> logger)
        {
            Connections = connections ?? throw new ArgumentNullException(nameof(connections));
            People = people ?? throw new ArgumentNullException(nameof(people));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IConnectionRegistry Connections { get; }

        public IPeopleService People { get; }

        public ILogger<DialogsSocketController> Logger { get; }
    }
}
