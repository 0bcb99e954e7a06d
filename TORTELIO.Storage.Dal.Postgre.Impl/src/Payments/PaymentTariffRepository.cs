/*
 * Reads and writes payment tariffs in the PostgreSQL Tariffs table and records tariff payments in
 * PaymentsHistory. Tariffs returned by GetAll and GetById pass through Fill. Fill sets the call
 * limits and derives TotalPrice and Price from the stored Price, Discount and PeriodType. Save and
 * SaveHistory choose between INSERT and UPDATE by whether the item's Id is above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Payments.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Payments
{
    public sealed class PaymentTariffRepository : RepositoryBase, IPaymentTariffRepository
    {
        /// <summary>
        /// Column list shared by GetAll and GetById; filters are appended after the table name.
        /// </summary>
        const string Select = @"SELECT ""Id"", ""Name"", ""Price"", ""Type"", ""GroupId"", ""Period"", ""IsEnabled"", ""DiskSpace"", ""DiskSpacePrice"", ""Discount"", ""Json"", ""PeriodType"", ""Timestamp"", ""ExternalId"" FROM public.""Tariffs""";

        public PaymentTariffRepository(IConnectionProvider connectionProvider)
          : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        public List<PaymentTariff> GetAll()
        {
            using (var connection = GetConnection())
            {
                // Keeps only rows whose IsEnabled equals 1; the format string has no placeholders,
                // so string.Format returns it unchanged.
                var sql = string.Format(Select + @" where ""IsEnabled""=1", new object[0]);
                var item = (connection.Query<PaymentTariff>(sql)).ToList<PaymentTariff>();
                foreach (PaymentTariff paymentTariff in item)
                {
                    Fill(paymentTariff);
                }
                return item;
            }
        }

        /// <summary>
        /// Заполнение доп. полей для лицензий
        /// </summary>
        private static void Fill(PaymentTariff t)
        {
            // GetById passes null when no row matches, and Fill then returns without touching
            // anything.
            if (t == null)
            {
                return;
            }
            var periodType = t.PeriodType;
            // Both call limits are fixed values set on every tariff returned here, not read from
            // the table.
            t.MaxCallDuration = 60;
            t.MaxCallUsers = 12;
            // Any PeriodType other than Month and Year leaves Price and TotalPrice as loaded from
            // the table.
            switch (periodType)
            {
                case PeriodType.Month:
                    t.TotalPrice = t.Price + t.Price * t.Discount / 100f;
                    break;
                case PeriodType.Year:
                    // TotalPrice is Price less Discount percent, truncated to int, and Price
                    // becomes the monthly amount by integer division. For Price 10000 and Discount
                    // 15 that gives 10000 - 1500 = 8500 in total, and 8500 / 12 = 708 per month,
                    // with the remainder dropped.
                    var totalPrice = (int)(t.Price - t.Price * t.Discount / 100f);
                    t.TotalPrice = totalPrice;
                    t.Price = totalPrice / 12;
                    break;
            }
        }

        public PaymentTariff GetById(int id)
        {
            using (var connection = GetConnection())
            {
                var sql = Select + @" WHERE ""Id""=:id";
                var t = (connection.Query<PaymentTariff>(sql, new
                {
                    id
                })).FirstOrDefault();
                Fill(t);
                return t;
            }
        }

        public void SaveHistory(TariffHistory item)
        {
            // For a new entry (Id 0 or less), all of the tenant's existing history rows are set
            // inactive before the new row is inserted, so afterwards only the new row can be
            // active for that tenant.
            var sql = @"UPDATE public.""PaymentsHistory"" SET ""IsActive""=0 WHERE ""TenantId""=:TenantId;INSERT INTO public.""PaymentsHistory"" (""Amount"",""FinishDate"",""StartDate"",""IsActive"",""QuotaId"",""TenantId"",""TariffId"") VALUES(:Amount,:FinishDate,:StartDate,:IsActive,:QuotaId,:TenantId,:TariffId)";
            if (item.Id > 0)
            {
                // An existing entry is updated in place by Id, and the tenant's other rows are
                // left as they are.
                sql = @"UPDATE public.""PaymentsHistory"" SET ""Amount""=:Amount,""FinishDate""=:FinishDate,""StartDate""=:StartDate,""IsActive""=:IsActive,""QuotaId""=:QuotaId,""TenantId""=:TenantId,""TariffId""=:TariffId WHERE ""Id""= :id";
            }

            using (var connection = GetConnection())
            {
                connection.Execute(sql, new
                {
                    item.Id,
                    item.Amount,
                    item.FinishDate,
                    item.StartDate,
                    IsActive = (int)item.IsActive,
                    item.QuotaId,
                    item.TenantId,
                    TariffId = item.TariffId,
                    Timestamp = DateTime.UtcNow
                });
            }
        }

        public PaymentTariff Save(PaymentTariff item)
        {
            // The new row's Id is not read back, so an inserted item is returned with the Id it
            // came in with.
            var sql = @"INSERT INTO public.""Tariffs"" (""GroupId"",""Discount"",""Json"",""Name"",""Price"",""Type"",""Period"",""PeriodType"",""Timestamp"",""ExternalId"") VALUES(:GroupId,:Discount,:Json,:Name,:Price,:Type,:Period,:PeriodType,:Timestamp,:ExternalId)";
            if (item.Id > 0)
            {
                // An update changes only Discount, Json, Type, Period and PeriodType; Name, Price,
                // GroupId and ExternalId keep their stored values.
                sql = @"UPDATE public.""Tariffs"" SET ""Discount""=:Discount,""Json""=:Json,""Type""=:Type,""Period""=:Period,""PeriodType""=:PeriodType WHERE ""Id""= :id";
            }

            using (var connection = GetConnection())
            {
                connection.Execute(sql, new
                {
                    item.Discount,
                    item.Id,
                    item.Json,
                    Type = (int)item.Type,
                    item.Price,
                    item.Name,
                    item.Period,
                    item.ExternalId,
                    item.GroupId,
                    PeriodType = (int)item.PeriodType,
                    Timestamp = DateTime.UtcNow
                });
            }
            return item;
        }
    }
}
