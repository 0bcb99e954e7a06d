// Stands in for the maker's bus framework (Bralanor.Msa): the settings of each handler and command
// come from the host's configuration, section "handlers:<class name>" or "commands:<class name>".
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;

namespace Bralanor.Msa.Common.Services.Settings
{
    public interface IServicesSettings
    {
        ISimpleMessageHandlerSettigns Get(string group, string name, string queue);
    }

    public sealed class ServicesSettings : IServicesSettings
    {
        public ISimpleMessageHandlerSettigns Get(string group, string name, string queue)
        {
            return new MessageHandlerSettings(SettingsBase.Configuration.GetSection(group).GetSection(name), queue);
        }
    }
}
