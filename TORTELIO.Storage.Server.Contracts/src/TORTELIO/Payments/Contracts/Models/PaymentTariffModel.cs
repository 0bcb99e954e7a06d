/*
 * Tariff view with price, discount and an integer type code, a billing period given as PeriodType
 * plus a Period count, and a JSON string and timestamp.
 */
using System;

namespace TORTELIO.Payments.Contracts.Models
{
    public class PaymentTariffModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public float Price { get; set; }

        public float Discount { get; set; }

        public int Type { get; set; }

        public PeriodType PeriodType { get; set; }

        public int Period { get; set; }

        public string Json { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
