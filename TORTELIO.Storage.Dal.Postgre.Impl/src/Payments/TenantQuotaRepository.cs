/*
 * Reads and writes per-tenant quota rows in the PostgreSQL CustomerQuota table. Every query is
 * built from the Query template, whose {0} placeholder takes the WHERE clause. Lookups filter by
 * stamp date, by creation day or by tenant. Save keeps one row per tenant by inserting only when
 * the tenant has none and then updating that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Payments
{
    public class TenantQuotaRepository : RepositoryBase, ITenantQuotaRepository
    {
        /// <summary>
        /// The {0} slot is filled through string.Format with a WHERE clause that follows the table
        /// name directly.
        /// </summary>
        const string Query = @"SELECT ""Id"",""TariffId"", ""Stamp"", ""Quantity"", ""Comment"", ""CreateOn"",""TenantId"", ""Name"", ""Description"", ""MaxFileSize"", ""MaxTotalSize"", ""ActiveUsers"", ""Features"", ""Price"", ""TotalPrice"", ""Visible"" FROM  public.""CustomerQuota"" {0}";
        public TenantQuotaRepository(IConnectionProvider connectionProvider)
          : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// The window starts at UTC midnight, days ahead of today, and ends at the current UTC time
        /// one day later, end excluded. With days 3 at 10:00 today, it runs from today+3 at 00:00
        /// to today+4 at 10:00.
        /// </summary>
        public List<TenantQuota> GetByStamp(int days)
        {
            var day = DateTime.UtcNow.Date;
            var startDate = day.AddDays(days);
            var endDate = DateTime.UtcNow.AddDays(days + 1);

            using var connection = GetConnection();
            var sql = string.Format(Query, " WHERE \"Stamp\">=:startDate AND \"Stamp\"<:endDate");
            return connection.Query<TenantQuota>(sql, new { startDate, endDate }).ToList();
        }

        /// <summary>
        /// Returns rows with TariffId -1 created during the current UTC day, from midnight up to
        /// but not including the next midnight.
        /// </summary>
        public List<TenantQuota> GetTestTariffToday()
        {
            using (var connection = GetConnection())
            {
                var sql = string.Format(Query, " WHERE \"TariffId\" =-1 and \"CreateOn\">=:date AND  \"CreateOn\"<:endDate");
                var day = DateTime.UtcNow.Date;
                var endDate = day.AddDays(1);
                return connection.Query<TenantQuota>(sql, new { date = day, endDate }).ToList();
            }
        }

        public List<TenantQuota> GetTariffByTenantId(int tenant)
        {
            using (var connection = GetConnection())
            {
                var sql = string.Format(Query, " WHERE \"TenantId\" =:tenant");
                return connection.Query<TenantQuota>(sql, new { tenant }).ToList();
            }
        }

        /// <summary>
        /// Takes the first row for the tenant, or null when there is none.
        /// </summary>
        public TenantQuota GetByTenantId(int id)
        {
            using var connection = GetConnection();
            var sql = string.Format(Query, " WHERE \"TenantId\"=:id");
            return (connection.Query<TenantQuota>(sql, new { id })).FirstOrDefault();
        }

        public TenantQuota Save(TenantQuota item)
        {
            // Description and Features get defaults when null or empty. The UPDATE below does not
            // write Name, Description or Features, so these defaults reach only a newly inserted
            // row.
            if (string.IsNullOrEmpty(item.Description))
            {
                item.Description = "Generated";
            }
            if (string.IsNullOrEmpty(item.Features))
            {
                item.Features = "thirdparty,audit,oauth,ldap,sso,mailserver,contentsearch,domain,whitelabel,autobackup,restore,migration";
            }

            using (var connection = GetConnection())
            {
                // The INSERT adds a row only when none exists for the tenant and returns its Id.
                // The UPDATE then writes the remaining values, so a repeated Save for the same
                // tenant overwrites the row instead of adding a second one.
                item.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""CustomerQuota"" (""TariffId"", ""Stamp"", ""Quantity"", ""Comment"", ""CreateOn"",""TenantId"", ""Name"", ""Description"", ""MaxFileSize"", ""MaxTotalSize"", ""ActiveUsers"", ""Features"", ""Price"", ""TotalPrice"", ""Visible"") select :tariff, :stamp, :quantity, :comment, :CreateOn,:tenantId, :name, :description, :maxFileSize, :maxTotalSize, :activeUsers, :features, :price, :totalPrice, :visible  where not exists (select ""TenantId"" FROM public.""CustomerQuota"" tq where tq.""TenantId""=:tenantId) RETURNING ""Id"";  UPDATE public.""CustomerQuota"" SET ""TariffId""=:tariff, ""Stamp""=:stamp, ""Quantity""=:quantity, ""Comment""=:comment, ""CreateOn""=:CreateOn,""MaxFileSize""=:maxFileSize, ""MaxTotalSize""=:maxTotalSize, ""ActiveUsers""=:ActiveUsers, ""Price""=:price, ""TotalPrice""=:TotalPrice, ""Visible""=:visible  WHERE ""TenantId""=:tenantId",
                new
                {
                    description = item.Description,
                    price = item.Price,
                    activeUsers = item.ActiveUsers,
                    features = item.Features,
                    maxTotalSize = item.MaxTotalSize,
                    maxFileSize = item.MaxFileSize,
                    name = item.Name,
                    visible = (int)item.Visible,
                    tenantId = item.TenantId,
                    totalPrice = item.TotalPrice,
                    tariff = item.TariffId,
                    comment = item.Comment,
                    item.CreateOn,
                    item.Id,
                    item.Quantity,
                    item.Stamp
                });
            }
            return item;
        }
    }
}
