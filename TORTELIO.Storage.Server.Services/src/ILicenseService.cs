/*
 * Declares a general license check and a check for given license modules.
 */
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services
{
    public interface ILicenseService
    {
        bool IsValid();

        bool IsAvailable(LicenseModules modules);
    }
}
