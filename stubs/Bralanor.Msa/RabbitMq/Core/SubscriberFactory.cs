// Stands in for the maker's bus framework (Bralanor.Msa): consumes a queue and hands each message
// to every handler listening on it. A handler's error is logged; the message is then acknowledged.
using System;
using System.Collections.Generic;
using Bralanor.Msa.Common;
using Bralanor.Msa.Common.Helpers;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities;
using Bralanor.Msa.RabbitMq.Core.Extensions.AsyncContext;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Bralanor.Msa.RabbitMq.Core
{
    public interface ISubscriberFactory
    {
        IDisposable Subscribe(string queue, IReadOnlyList<HandlerInfo> handlers);
    }

    public sealed class SubscriberFactory : ISubscriberFactory
    {
        readonly RabbitMqBus _bus;
        readonly IMessageHandlerFactory _handlerFactory;
        readonly ILocalLogger _logger;

        public SubscriberFactory(RabbitMqBus bus, IMessageHandlerFactory handlerFactory, ILocalLogger logger)
        {
            _bus = bus;
            _handlerFactory = handlerFactory;
            _logger = logger;
        }

        public IDisposable Subscribe(string queue, IReadOnlyList<HandlerInfo> handlers)
        {
            var channel = _bus.CreateChannel(queue);
            channel.BasicQosAsync(0, 4, false).Sync();
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.ReceivedAsync += async (_, e) =>
            {
                foreach (var handler in handlers)
                {
                    try
                    {
                        _logger.Debug($"{queue}: {handler.HandlerType.Name}");
                        _handlerFactory.Handle(handler, JsonMessage.Deserialize(e.Body, handler.MessageType));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"{queue}: {handler.HandlerType.Name}: {ex.Message}", ex);
                    }
                }
                await channel.BasicAckAsync(e.DeliveryTag, false);
            };
            channel.BasicConsumeAsync(queue, false, consumer).Sync();
            return channel;
        }
    }
}
