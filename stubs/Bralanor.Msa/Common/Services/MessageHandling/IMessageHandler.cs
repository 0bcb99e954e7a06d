// Stands in for the maker's bus framework (Bralanor.Msa): a handler of the bus messages of type T.
namespace Bralanor.Msa.Common.Services.MessageHandling
{
    public interface IMessageHandler<TMessage>
    {
        void Handle(TMessage message);
    }
}
