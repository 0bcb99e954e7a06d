// Stands in for the maker's bus framework (Bralanor.Msa): every IMessageHandler<T> registered in
// the container; each listens on the queue named after T.
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;
using Bralanor.Msa.Common.Services.MessageHandling.Entities;
using Bralanor.Msa.Common.Services.Settings;

namespace Bralanor.Msa.Common.Services.MessageHandling
{
    public interface IHandlerRegistry
    {
        IReadOnlyList<HandlerInfo> Handlers { get; }
    }

    public sealed class HandlerRegistry : IHandlerRegistry
    {
        public HandlerRegistry(ILifetimeScope scope, IServicesSettings settings)
        {
            Handlers = scope.ComponentRegistry.Registrations
                .SelectMany(r => r.Services.OfType<TypedService>()
                    .Where(s => s.ServiceType.IsGenericType && s.ServiceType.GetGenericTypeDefinition() == typeof(IMessageHandler<>))
                    .Select(s => new HandlerInfo
                    {
                        MessageType = s.ServiceType.GetGenericArguments()[0],
                        HandlerType = r.Activator.LimitType,
                        Settings = settings.Get("handlers", r.Activator.LimitType.Name, s.ServiceType.GetGenericArguments()[0].Name),
                        Service = s,
                        Registration = r
                    }))
                .ToList();
        }

        public IReadOnlyList<HandlerInfo> Handlers { get; }
    }
}
