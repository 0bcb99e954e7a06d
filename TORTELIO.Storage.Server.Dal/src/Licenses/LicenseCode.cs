/*
 * Holds a license code with usage and activation counts, an owner and a product type, plus a
 * success flag and an error message describing an outcome.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Licenses
{

    public sealed class LicenseCode
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        public int UsageCount { get; set; }

        public int AvailableActivations { get; set; }

        public long OwnerId { get; set; }

        public string ProductType { get; set; }

        public string Code { get; set; }

        public DateTime? Timestamp { get; set; }

        public string ErrorMessage { get; set; }

        public bool Success { get; set; }
    }
}
