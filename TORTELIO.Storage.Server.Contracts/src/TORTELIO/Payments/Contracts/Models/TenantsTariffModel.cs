/*
 * One tariff assigned to a tenant, with a quantity, a comment, a Stamp date and a creation date,
 * identified by int ids.
 */
using System;

namespace TORTELIO.Payments.Contracts.Models
{
    public sealed class TenantsTariffModel
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public int TariffId { get; set; }
        public DateTime Stamp { get; set; }
        public int Quantity { get; set; }
        public string Comment { get; set; }
        public DateTime CreateOn { get; set; }
    }
}
