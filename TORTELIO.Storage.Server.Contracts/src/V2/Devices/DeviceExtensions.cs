using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.V2.Devices
{
    public static class DeviceExtensions
    {
        /// <summary>
        /// The request that names this device, by id, uid and push token, with its status.
        /// </summary>
        public static DeactivateRequest GetDeactivateRequest(this Device device)
        {
            return new DeactivateRequest
            {
                Id = device.Id,
                DeviceId = device.DeviceUid,
                PushId = device.DevicePushToken,
                Status = device.Status
            };
        }
    }
}
