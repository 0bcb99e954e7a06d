// Stands in for the maker's bus framework (Bralanor.Msa): the bus on RabbitMQ. A message goes as
// JSON to a durable queue named after its type (or the endpoint given), through the default
// exchange. The server is given by the setting "rabbitMq", an AMQP URI such as
// amqp://guest:guest@127.0.0.1:5672/ (RabbitMQ.Client's defaults when it is not set).
using System;
using System.Collections.Generic;
using System.Threading;
using Bralanor.Msa.Common;
using Bralanor.Msa.Common.Helpers;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Extensions.AsyncContext;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using RabbitMQ.Client;

namespace Bralanor.Msa.RabbitMq.Core
{
    public sealed class RabbitMqBus : ISingleRmqBus, ISimpleBus, IDisposable
    {
        static readonly TimeSpan SendBackDelay = TimeSpan.FromMilliseconds(200);
        readonly ConnectionFactory _factory = new ConnectionFactory { ConsumerDispatchConcurrency = 4 };
        IConnection _connection;
        readonly object _sync = new object();
        readonly HashSet<string> _declared = new HashSet<string>();
        IChannel _channel;

        public RabbitMqBus()
        {
            var uri = SettingsBase.Configuration["rabbitMq"];
            if (!string.IsNullOrEmpty(uri))
                _factory.Uri = new Uri(uri);
        }

        /// <summary>To the queue of T: a derived message published as its base type (Publish&lt;DeleteUserMessage&gt;) goes to the base type's handlers.</summary>
        public void Publish<T>(T message) => Send(typeof(T).Name, message);

        /// <summary>Every caller passes sendAudit false; no audit copy is kept.</summary>
        public void Send<T>(string endpoint, T message, bool sendAudit) => Send(endpoint, message);

        public bool SendBackIfLock(string key, ISimpleMessageHandlerSettigns settings, object message)
        {
            if (!ProcessKeyLockOperation.IsLocked(key))
                return false;
            // A short pause keeps a message from going round the queue without end while the key is held.
            Thread.Sleep(SendBackDelay);
            Send(settings.Queue, message);
            return true;
        }

        public List<T> GetMessageExchange<T>(string queueName)
        {
            var messages = new List<T>();
            using var channel = CreateChannel(queueName);
            BasicGetResult last = null;
            for (var result = channel.BasicGetAsync(queueName, false).Sync(); result != null; result = channel.BasicGetAsync(queueName, false).Sync())
            {
                messages.Add((T)JsonMessage.Deserialize(result.Body, typeof(T)));
                last = result;
            }
            if (last != null)
                channel.BasicNackAsync(last.DeliveryTag, true, true).Sync();
            return messages;
        }

        /// <summary>A new channel on the bus's connection, with the queue declared.</summary>
        internal IChannel CreateChannel(string queue)
        {
            var channel = Connection.CreateChannelAsync().Sync();
            channel.QueueDeclareAsync(queue, true, false, false).Sync();
            return channel;
        }

        void Send(string queue, object message)
        {
            lock (_sync)
            {
                if (_channel == null || _channel.IsClosed)
                    _channel = Connection.CreateChannelAsync().Sync();
                if (_declared.Add(queue))
                    _channel.QueueDeclareAsync(queue, true, false, false).Sync();
                _channel.BasicPublishAsync("", queue, false, new BasicProperties { Persistent = true, ContentType = "application/json" },
                    JsonMessage.Serialize(message)).Sync();
            }
        }

        IConnection Connection
        {
            get
            {
                lock (_sync)
                    return _connection ??= _factory.CreateConnectionAsync().Sync();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _connection?.Dispose();
                _connection = null;
                _channel = null;
            }
        }
    }
}
