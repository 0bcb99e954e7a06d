/*
 * Device store contract. Devices are found by id, by uid with or without a user id, or listed per
 * user. They are saved, deleted, blocked, unblocked and deactivated, and their push ids are reset,
 * cleared or updated.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IDeviceRepository
    {
        Device Get(long id);

        Device Get(string deviceUid, long userId);

        Device Get(string deviceUid);

        List<Device> GetDevices(long userId);

        Device Save(Device device);

        bool Delete(long id);

        /// <summary>
        /// Takes int device ids, while ClearPushId takes string ids and Block takes long ids.
        /// </summary>
        void ResetPushId(IEnumerable<int> deviceIds);

        void ClearPushId(IEnumerable<string> deviceIds);

        void MarkOtherDevicesAsInactive(Device device);

        void Block(IEnumerable<long> deviceIds);

        void Deactivate(DeactivateRequest device, long withoutDeviceId);
        
        void UnBlock(IEnumerable<long> deviceIds);
        void UpdatePushId(long deviceId, string pushId);
    }
}
