/*
 * Stores settings for a device and user as a JSON string.
 */
namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    public sealed class DeviceSetting
    {
        public long DeviceId { get; set; }

        public long UserId { get; set; }

        public string Json { get; set; }
    }
}
