// Stands in for the maker's bus framework (Bralanor.Msa): creates a handler in its own lifetime
// scope, with its settings, and hands it one message; a handler registered as a single instance is
// made once and kept.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autofac;
using Autofac.Core;
using Bralanor.Msa.Common.Extensions;
using Bralanor.Msa.Common.Services.MessageHandling.Entities;

namespace Bralanor.Msa.Common.Services.MessageHandling
{
    public interface IMessageHandlerFactory
    {
        void Handle(HandlerInfo handler, object message);
    }

    public sealed class MessageHandlerFactory : IMessageHandlerFactory
    {
        readonly ILifetimeScope _scope;

        readonly ConcurrentDictionary<HandlerInfo, object> _shared = new ConcurrentDictionary<HandlerInfo, object>();

        public MessageHandlerFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void Handle(HandlerInfo handler, object message)
        {
            using var scope = _scope.BeginLifetimeScope();
            var instance = handler.Registration.Sharing == InstanceSharing.Shared
                ? _shared.GetOrAdd(handler, h => _scope.ResolveWithSettings(h.Service, h.Registration, h.Settings))
                : scope.ResolveWithSettings(handler.Service, handler.Registration, handler.Settings);
            try
            {
                typeof(IMessageHandler<>).MakeGenericType(handler.MessageType).GetMethod("Handle").Invoke(instance, new[] { message });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
