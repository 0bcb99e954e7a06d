// Stands in for the maker's bus framework (Bralanor.Msa): the settings of one handler together
// with the queue it listens on (SendBackIfLock puts a message back there).
using Bralanor.Msa.Common.Settings;

namespace Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001
{
    public interface ISimpleMessageHandlerSettigns : ISettings
    {
        string Queue { get; }
    }
}
