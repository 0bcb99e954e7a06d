/*
 * Compact device record: numeric id, device id string and password hash.
 */
namespace TORTELIO.Storage.Server.Contracts.V2
{
    public class DeviceShortInfo
    {
        public long Id { get; set; }
        public string DeviceId { get; set; }
        public string PasswordHash { get; set; }
    }
}
