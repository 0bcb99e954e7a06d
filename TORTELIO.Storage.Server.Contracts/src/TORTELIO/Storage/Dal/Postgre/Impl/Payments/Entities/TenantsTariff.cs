/*
 * Links a tenant id to a tariff id with a quantity, a comment, and two separate timestamps, Stamp
 * and CreateOn.
 */
using System;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Payments.Entities
{
    public sealed class TenantsTariff
    {
        public int Id { get; set; }

        public int Tenant { get; set; }

        public int Tariff { get; set; }

        public DateTime Stamp { get; set; }

        public int Quantity { get; set; }

        public string Comment { get; set; }

        public DateTime CreateOn { get; set; }
    }
}
