// Stands in for the maker's bus framework (Bralanor.Msa): every ICommand class registered in the
// container.
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Bralanor.Msa.Common.Services.Settings;
using Bralanor.Msa.RabbitMq.Core.Export.Model.Command;

namespace Bralanor.Msa.Common.Services.Commands
{
    public interface ICommandRegistry
    {
        IReadOnlyList<CommandInfo> Commands { get; }
    }

    public sealed class CommandRegistry : ICommandRegistry
    {
        public CommandRegistry(ILifetimeScope scope, IServicesSettings settings)
        {
            Commands = scope.ComponentRegistry.Registrations
                .Where(r => typeof(ICommand).IsAssignableFrom(r.Activator.LimitType))
                .Select(r => new CommandInfo
                {
                    CommandType = r.Activator.LimitType,
                    Settings = settings.Get("commands", r.Activator.LimitType.Name, null),
                    Service = r.Services.First(),
                    Registration = r
                })
                .ToList();
        }

        public IReadOnlyList<CommandInfo> Commands { get; }
    }
}
