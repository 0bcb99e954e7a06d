/*
 * Sends or publishes messages; the class constraint rules out value types.
 */
namespace TORTELIO.Storage.Server.Common
{
    public interface IRabbitMqService
    {
        void Send<TMessage>(TMessage message) where TMessage : class;

        void Publish<TMessage>(TMessage message) where TMessage : class;
    }
}
