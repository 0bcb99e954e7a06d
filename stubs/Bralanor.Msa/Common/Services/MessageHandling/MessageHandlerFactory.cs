// Stands in for the maker's bus framework (Bralanor.Msa): hands each message to a handler, made
// with its settings, that is handling no other. At a handler's first message it makes one for each
// message the bus hands on at once, all before any of them takes one (so what a handler's
// constructor makes, such as its work folder, is made once), and keeps them for later messages
// (a single-instance registration takes them in turn).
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

        // The messages of a queue the bus hands on at once (RabbitMqBus, SubscriberFactory).
        const int Instances = 4;

        readonly ConcurrentDictionary<HandlerInfo, Lazy<BlockingCollection<object>>> _idle = new ConcurrentDictionary<HandlerInfo, Lazy<BlockingCollection<object>>>();

        public MessageHandlerFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void Handle(HandlerInfo handler, object message)
        {
            BlockingCollection<object> idle;
            try
            {
                idle = _idle.GetOrAdd(handler, h => new Lazy<BlockingCollection<object>>(() => new BlockingCollection<object>(new ConcurrentBag<object>(
                    Enumerable.Range(0, Instances).Select(_ => _scope.ResolveWithSettings(h.Service, h.Registration, h.Settings)).ToList())))).Value;
            }
            catch
            {
                _idle.TryRemove(handler, out _); // a handler that could not be made is made again at its next message
                throw;
            }
            var instance = idle.Take();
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
