using System;

namespace TORTELIO.Payments.Contracts.Entities
{
    public sealed class PaymentTariff
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Месячная цена пользователя
        /// </summary>
        public float Price { get; set; }

        /// <summary>
        /// Месячная стоимость 1 Гб диск. пространства для тарифов с учётом диск. пространства
        /// </summary>
        public float DiskSpacePrice { get; set; }

        public float Discount { get; set; }

        public PaymentTariffType Type { get; set; }

        public int GroupId { get; set; }

        /// <summary>
        /// Мб
        /// </summary>
        public int DiskSpace { get; set; }

        public Models.PeriodType PeriodType { get; set; }

        public int Period { get; set; }

        public string Json { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Id тарифа во внешнем биллинге
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Base amount that CalcTotalPrice adds the disk-space cost to.
        /// </summary>
        public double TotalPrice { get; set; }

        public long MaxCallDuration { get; set; }

        public long MaxCallUsers { get; set; }

        /// <summary>
        /// Механизм расчета стоимости тарифа для тарифов с учётом диск. пространства
        /// </summary>
        public double CalcTotalPrice(int diskSpaceGb) => TotalPrice + CalcDiskPrice(diskSpaceGb);

        /// <summary>
        /// A Free tariff ends now. Any other tariff ends Period years ahead, or Period months ahead
        /// when PeriodType is Month. All times are UTC.
        /// </summary>
        public DateTime GetEndDate()
        {
            var now = DateTime.UtcNow;
            if (Type == PaymentTariffType.Free) {
                return now;
            }

            // Years is the default for every period type other than Month.
            var endUt = now.AddYears(Period);
            if (PeriodType == Models.PeriodType.Month) {
                endUt = now.AddMonths(Period);
            }

            return endUt;
        }

        /// <summary>
        /// The 60-second offset makes up for the second clock read being a moment later than the
        /// one in GetEndDate. A one-month tariff started on 1 March counts 31 days, not 30. A Free
        /// tariff counts 0.
        /// </summary>
        public int GetDays() => (GetEndDate() - DateTime.UtcNow.AddSeconds(-60)).Days;

        /// <summary>
        /// Механизм расчета стоимости дискового пространства тарифов с учётом диск. пространства
        /// </summary>
        public double CalcDiskPrice(int diskSpaceGb)
        {
            // Only Standalone and CloudAndDesktop tariffs charge for disk space. All other types
            // cost 0 here.
            if (Type == PaymentTariffType.Standalone || Type == PaymentTariffType.CloudAndDesktop)
            {
                // DiskSpace is in MB and integer division rounds down to whole GB. 10240 MB gives
                // 10 GB included, and 1500 MB gives 1 GB.
                var diskSpaceToResetGb = DiskSpace / 1024;
                if (diskSpaceGb > diskSpaceToResetGb)
                {
                    // Only the GB above the included amount are charged, and the result is cut to
                    // a whole number. 15 GB with 10 included at 2.5 per GB gives 12, not 12.5. A
                    // request at or below the included amount costs 0.
                    return (int) ((diskSpaceGb - diskSpaceToResetGb) * DiskSpacePrice);
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// Дополнительные параметры для биллинговых тарифов
    /// </summary>
    public sealed class PaymentTariffAdditional
    {
        public int? MinUsers { get; set; }

        public int? MaxUsers { get; set; }

        public int? MaxDiskSpace { get; set; }
    }
}
