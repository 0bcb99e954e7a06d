using System;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// Client application kind with its current version (the version fields are empty when it has
    /// none).
    /// </summary>
    public class ClientApplicationType
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public int? AllowedDeviceType { get; set; }

        public string PushCertificateFileName { get; set; }

        public string PushCertificatePassword { get; set; }

        public string Version { get; set; }

        public string DistributiveServerUrl { get; set; }

        public DateTime? DeployDate { get; set; }
    }
}
