using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Settings
{
    public interface IModuleUrlDataService
    {
        /// <summary>
        /// Addresses of the modules the user may open, with names in the given culture.
        /// </summary>
        IEnumerable<ModuleUrl> GetModuleUrls(string culture, User user);
    }
}
