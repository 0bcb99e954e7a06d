/*
 * Describes one uploaded client application build: its target device, bundle identifier and
 * version, description, file name, manifest and install links, status, release date and upload
 * time.
 */
using System;
using TORTELIO.Storage.Server.Dal.ClientApplications;

namespace TORTELIO.Storage.Server.Api.Host.Models.ClientApplications
{
    public class ClientApplicationModel
    {
        public int Id { get; set; }
        public string Device { get; set; }
        public string BundleIdentifier { get; set; }
        public string BundleVersion { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string ManifestUrl { get; set; }
        public string ItmsServicesUrl { get; set; }
        /// <summary>
        /// Status is an enum value, so when it is not set it stays at the enum's zero member.
        /// </summary>
        public ClientApplicationStatus Status { get; set; }
        public DateTime ReleaseDate { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
