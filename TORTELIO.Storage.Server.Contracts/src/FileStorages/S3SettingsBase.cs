/*
 * Mutable implementation of IS3Settings holding key, secret, system name, bucket and URL as plain
 * settable strings.
 */
namespace TORTELIO.Storage.Server.Contracts.FileStorages
{
    public class S3SettingsBase : IS3Settings
    {
        public string Key { get; set; }
        public string Secret { get; set; }
        public string SystemName { get; set; }
        public string Bucket { get; set; }
        public string Url { get; set; }
    }
}
