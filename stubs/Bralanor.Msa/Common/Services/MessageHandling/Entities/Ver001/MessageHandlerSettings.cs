// Stands in for the maker's bus framework (Bralanor.Msa): the settings of one handler or command,
// taken from its configuration section ("handlers:<class name>" or "commands:<class name>").
using Microsoft.Extensions.Configuration;

namespace Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001
{
    public sealed class MessageHandlerSettings : ISimpleMessageHandlerSettigns
    {
        readonly IConfigurationSection _section;

        public MessageHandlerSettings(IConfigurationSection section, string queue)
        {
            _section = section;
            Queue = queue;
        }

        public string Queue { get; }

        public string this[string key] => _section[key];
    }
}
