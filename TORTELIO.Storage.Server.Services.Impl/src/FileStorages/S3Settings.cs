/*
 * Loads the "s3" configuration section through SettingsBase.GetElement when constructed, and
 * copies its key, secret, region, bucket and url entries into properties. If GetElement returns
 * null, every property stays null.
 */
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Contracts.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class S3Settings : SettingsBase, IS3Settings
    {
        protected override string SectionName => "s3";

        public S3Settings()
        {
            var element = GetElement(true);
            if (element != null)
            {
                Key = element.GetSection("key")?.Value;
                Secret = element.GetSection("secret")?.Value;
                // The region entry is stored in SystemName; there is no Region property.
                SystemName = element.GetSection("region")?.Value;
                Bucket = element.GetSection("bucket")?.Value;
                Url = element.GetSection("url")?.Value;
            }
        }

        public string? Key { get; set; }

        public string? Secret { get; set; }

        public string? SystemName { get; set; }

        public string? Bucket { get; set; }

        public string? Url { get; set; }
    }
}
