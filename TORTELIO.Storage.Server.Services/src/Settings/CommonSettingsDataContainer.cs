/*
 * Wraps the team settings in one container for the common settings.
 */
using TORTELIO.Storage.Server.Common.Settings.Section;

namespace TORTELIO.Storage.Server.Services.Settings
{
    public class CommonSettingsDataContainer
    {
        public TeamSettings TeamSettings { get; set; }
    }
}
