// Stands in for the maker's bus framework (Bralanor.Msa): the settings of one handler or command,
// read through MessageHandlerSettingsHelper.
namespace Bralanor.Msa.Common.Settings
{
    public interface ISettings
    {
        /// <summary>The value of an attribute, or null when it is not set.</summary>
        string this[string key] { get; }
    }
}
