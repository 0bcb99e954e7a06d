// Stands in for the maker's bus framework (Bralanor.Msa): hands each message to a handler, made
// with its settings, that is handling no other; a handler is kept for later messages, so there is
// one for each message handed on at once (a single-instance registration takes them in turn).
using System.Collections.Concurrent;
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

        readonly ConcurrentDictionary<HandlerInfo, ConcurrentBag<object>> _idle = new ConcurrentDictionary<HandlerInfo, ConcurrentBag<object>>();

        public MessageHandlerFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void Handle(HandlerInfo handler, object message)
        {
            var idle = _idle.GetOrAdd(handler, _ => new ConcurrentBag<object>());
            if (!idle.TryTake(out var instance))
                instance = _scope.ResolveWithSettings(handler.Service, handler.Registration, handler.Settings);
            try
            {
                lock (instance)
                    typeof(IMessageHandler<>).MakeGenericType(handler.MessageType).GetMethod("Handle").Invoke(instance, new[] { message });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            finally
            {
                idle.Add(instance);
            }
        }
    }
}
