// Stands in for the maker's bus framework (Bralanor.Msa): creates a handler in its own lifetime
// scope, with its settings, and hands it one message.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autofac;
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

        public MessageHandlerFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void Handle(HandlerInfo handler, object message)
        {
            using var scope = _scope.BeginLifetimeScope();
            var instance = scope.ResolveWithSettings(handler.Service, handler.Registration, handler.Settings);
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
