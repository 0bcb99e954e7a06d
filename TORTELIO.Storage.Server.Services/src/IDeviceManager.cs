using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2;

namespace TORTELIO.Storage.Server.Services
{
    /// <summary>
    /// Devices users sign in from.
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// The device of a browser, known by the uid of its device cookie.
        /// </summary>
        Device GetOrAddDevice(string deviceUid);

        Device GetOrAddDevice(ILoginCredentials credentials, long userId);

        void ActivateDevice(DeactivateRequest request);
    }
}
