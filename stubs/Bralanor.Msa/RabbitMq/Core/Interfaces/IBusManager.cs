// Stands in for the maker's bus framework (Bralanor.Msa): the message bus the services publish to.
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;

namespace Bralanor.Msa.RabbitMq.Core.Interfaces
{
    public interface IBusManager
    {
        /// <summary>Puts the message on the queue named after its type.</summary>
        void Publish<T>(T message);

        /// <summary>Puts the message on the queue named endpoint.</summary>
        void Send<T>(string endpoint, T message, bool sendAudit);

        /// <summary>
        /// When the key is held by a ProcessKeyLockOperation, puts the message back on the handler's
        /// queue and returns true; otherwise returns false.
        /// </summary>
        bool SendBackIfLock(string key, ISimpleMessageHandlerSettigns settings, object message);

        /// <summary>Reads the messages now in the queue; they stay in it.</summary>
        List<T> GetMessageExchange<T>(string queueName);
    }

    public interface ISingleRmqBus : IBusManager
    {
    }

    public interface ISimpleBus
    {
        void Publish<T>(T message);
    }
}
