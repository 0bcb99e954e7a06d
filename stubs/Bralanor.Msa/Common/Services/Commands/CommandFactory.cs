// Stands in for the maker's bus framework (Bralanor.Msa): creates a command in its own lifetime
// scope, with its settings, runs it and disposes it.
using Autofac;
using Bralanor.Msa.Common.Extensions;
using Bralanor.Msa.RabbitMq.Core.Export.Model.Command;

namespace Bralanor.Msa.Common.Services.Commands
{
    public interface ICommandFactory
    {
        void Execute(CommandInfo command);
    }

    public sealed class CommandFactory : ICommandFactory
    {
        readonly ILifetimeScope _scope;

        public CommandFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void Execute(CommandInfo command)
        {
            using var scope = _scope.BeginLifetimeScope();
            ((ICommand)scope.ResolveWithSettings(command.Service, command.Registration, command.Settings)).Execute();
        }
    }
}
