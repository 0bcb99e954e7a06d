using System;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Device records of the "Devices" table, made on first use.
    /// </summary>
    public class DeviceManager : IDeviceManager
    {
        private readonly IDeviceRepository _deviceRepository;

        public DeviceManager(IDeviceRepository deviceRepository)
        {
            _deviceRepository = deviceRepository;
        }

        /// <summary>
        /// A browser without a signed-in user (access by link) is kept as a web device of no user.
        /// </summary>
        public Device GetOrAddDevice(string deviceUid)
        {
            return _deviceRepository.Get(deviceUid) ?? _deviceRepository.Save(NewDevice(deviceUid, 0, DeviceType.Web));
        }

        public Device GetOrAddDevice(ILoginCredentials credentials, long userId)
        {
            return _deviceRepository.Get(credentials.DeviceId, userId)
                   ?? _deviceRepository.Save(NewDevice(credentials.DeviceId, userId, credentials.ApplicationType.GetAppType()));
        }

        /// <summary>
        /// The device becomes active; other records of its uid that hold its push token are
        /// switched off.
        /// </summary>
        public void ActivateDevice(DeactivateRequest request)
        {
            if (request.Status != DeviceStatus.Active)
                _deviceRepository.UnBlock(new[] { request.Id });
            _deviceRepository.Deactivate(request, request.Id);
        }

        private static Device NewDevice(string deviceUid, long userId, DeviceType type)
        {
            return new Device
            {
                UserId = userId,
                DeviceUid = deviceUid,
                Type = type,
                Status = DeviceStatus.Active,
                Description = "Unknown",
                DeviceModel = type.ToString(),
                ClientVersion = "1.1",
                OsVersion = "empty",
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
