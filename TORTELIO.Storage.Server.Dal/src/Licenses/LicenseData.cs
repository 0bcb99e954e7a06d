/*
 * Describes an installed license: the customer and owner, the machine it runs on, product and
 * subscription data, the file name and raw data, a validity window, a key, a connection count and
 * a status.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Licenses
{
    public sealed class LicenseData
    {
        public int CustomerId { get; set; }

        public long Id { get; set; }
        
        public long OwnerId { get; set; }

        public string InstallationGuid { get; set; }

        public string MachineHostname { get; set; }

        public string MachineId { get; set; }

        public string MachineIp { get; set; }

        public string OperatingSystem { get; set; }

        public string ProductType { get; set; }

        public string ProductVersion { get; set; }

        public string SubscriptionId { get; set; }

        public string FileName { get; set; }

        public string Data { get; set; }

        public string GroupId { get; set; }

        /// <summary>
        /// Both ends of the validity window are nullable, so an open start or an open end can be
        /// represented.
        /// </summary>
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public string Key { get; set; }

        public int Connections { get; set; }

        public LicenseStatus Status { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
