/*
 * Records one tariff period for a tenant: quota id, amount, start and finish dates, and its state.
 */
using System;

namespace TORTELIO.Payments.Contracts.Entities
{
    public sealed class TariffHistory
    {
        public long Id { get; set; }

        /// <summary>
        /// Ссылка на старый тариф
        /// </summary>
        public long TariffId { get; set; }

        public int TenantId { get; set; }

        public int QuotaId { get; set; }

        public double Amount { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime FinishDate { get; set; }

        /// <summary>
        /// Holds a TariffHistoryState value rather than a bool.
        /// </summary>
        public TariffHistoryState IsActive { get; set; }
    }
}
