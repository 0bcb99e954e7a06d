using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.LDap
{
    /// <summary>
    /// Creates or updates the local user of a directory account.
    /// </summary>
    public interface ILdapExportService
    {
        User ExportUser(string sid, LdapSettingsModel settings, int customerId);
    }
}
