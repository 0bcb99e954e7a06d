/*
 * Five read-write string settings: a key and a secret, a system name, a bucket and a URL.
 */
namespace TORTELIO.Storage.Server.Contracts.FileStorages
{
    public interface IS3Settings
    {
        string Key { get; set; }
        string Secret { get; set; }
        string SystemName { get; set; }
        string Bucket { get; set; }
        string Url { get; set; }
    }
}
