/*
 * Request identifying a device by numeric id, device id string and push id, together with a
 * DeviceStatus value.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.V2
{
    public class DeactivateRequest
    {
        public long Id { get; set; }
        public string DeviceId { get; set; }

        /// <summary>
        /// Идентификатор для пуш уведомлений
        /// </summary>
        public string PushId { get; set; }
        public DeviceStatus Status { get; set; }
    }
}
