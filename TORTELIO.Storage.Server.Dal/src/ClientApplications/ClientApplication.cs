/*
 * Describes one uploaded client application build: device, bundle id and version, description,
 * linked file id, status, and release and upload dates.
 */
using System;
namespace TORTELIO.Storage.Server.Dal.ClientApplications
{
    public class ClientApplication
    {
        public int Id { get; set; }

        public string Device { get; set; }

        public string BundleIdentifier { get; set; }

        public string BundleVersion { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Refers to the uploaded file by id, not by holding its content.
        /// </summary>
        public long IpaFileId { get; set; }

        public ClientApplicationStatus Status { get; set; }

        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Kept apart from ReleaseDate, so the two dates can differ.
        /// </summary>
        public DateTime UploadedAt { get; set; }
    }
}
