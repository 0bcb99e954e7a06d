/*
 * Reads the push delivery settings once from pushsettings.json and exposes them as read-only
 * properties. The file is optional, so when it is missing every string property is null.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using TORTELIO.Storage.Server.Services.Impl.Managers;

namespace TORTELIO.Storage.Server.Processing.Services.PushServices
{
    public sealed class PushSettings : IPushSettings
    {
        public PushSettings()
        {
            // The base path is Directory.GetCurrentDirectory, not the assembly location. Starting
            // the service from another folder loads a different file, or none.
            var builder = new ConfigurationBuilder()
                        .SetBasePath(Directory.GetCurrentDirectory())
                        .AddJsonFile("pushsettings.json", true, true);
            
            // reloadOnChange is set, but each value is copied into a get-only property here, so
            // later edits to the file are not seen by this instance.
            var configuration = builder.Build();
            
            // IsOnlyProduction stays false when the value is missing or not a valid boolean.
            IsOnlyProduction = bool.TryParse(configuration.GetSection(nameof(IsOnlyProduction)).Value, out var isOnlyProduction) && isOnlyProduction;
            // Each child of the section becomes one entry, in configuration order.
            PushAndroidApplicationTypes = configuration.GetSection(nameof(PushAndroidApplicationTypes)).GetChildren().Select(c => c.Value).ToArray();
            PushCertsDirectoryPath = configuration.GetSection(nameof(PushCertsDirectoryPath)).Value;
            GcmAuthorizationKey = configuration.GetSection(nameof(GcmAuthorizationKey)).Value;
            GcmUrl = configuration.GetSection(nameof(GcmUrl)).Value;
            VoIpCertificate = configuration.GetSection(nameof(VoIpCertificate)).Value;
            VoIpCertificatePassword = configuration.GetSection(nameof(VoIpCertificatePassword)).Value;
            SandboxCertificate = configuration.GetSection(nameof(SandboxCertificate)).Value;
            SandboxCertificatePassword = configuration.GetSection(nameof(SandboxCertificatePassword)).Value;
        }

        public bool IsOnlyProduction { get; }
        public string PushCertsDirectoryPath { get; }
        /// <summary>
        /// Read from the configured array; empty when none is configured.
        /// </summary>
        public string[] PushAndroidApplicationTypes { get; }
        public string GcmAuthorizationKey { get; }
        public string GcmUrl { get; }
        public string VoIpCertificate { get; }
        public string VoIpCertificatePassword { get; }
        public string SandboxCertificate { get; }
        public string SandboxCertificatePassword { get; }
    }
}
