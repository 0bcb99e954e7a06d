/*
 * Reads and upserts per-tenant quota rows in CustomerQuota, using double-quoted identifiers and
 * colon-prefixed parameters. The read methods share one column list in _query. Each fills its {0}
 * placeholder with its own WHERE clause via String.Format and keeps the values as bound
 * parameters. Save supplies default Description and Features when these are empty, then inserts a
 * row for the tenant if none exists and updates that tenant's row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Payments
{
	public class TenantQuotaRepository: RepositoryBase, ITenantQuotaRepository
	{
		public TenantQuotaRepository():base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public List<TenantQuota> GetByStamp(int days)
		{

			var filter = " WHERE \"Stamp\">=:startDate AND \"Stamp\"<:endDate";
			var startDate = DateTime.UtcNow.Date;
			// This value serves only as the lower bound below. The local startDate is not bound
			// itself.
			var endDate = startDate.AddDays(days);
			var tillDate = DateTime.UtcNow.AddDays(days+1);
			using (var connection = GetConnection())
			{
				var sql = String.Format(_query, filter);
				// The window runs from midnight of today plus days up to the current time plus
				// days + 1. For example, with days = 3 at 10:00 on day D, Stamp must be at least
				// D+3 00:00 and earlier than D+4 10:00.
				return connection.Query<TenantQuota>(sql, new {
					startDate = endDate,
					endDate= tillDate
				}).ToList();

			}
		}
		public List<TenantQuota> GetTestTariffToday()
		{

			// This selects rows with TariffId -1 created from today's UTC midnight up to, but not
			// including, the next midnight.
			var filter = " WHERE \"TariffId\" =-1 and \"CreateOn\">=:date AND  \"CreateOn\"<:endDate";
			using (var connection = GetConnection())
			{
				var sql = String.Format(_query, filter);
				var date = DateTime.UtcNow.Date;
				var tillDate = date.AddDays(1);
				return connection.Query<TenantQuota>(sql, new { date = date, endDate = tillDate }).ToList();

			}
		}
		public List<TenantQuota> GetTariffByTenantId(int tenant)
		{

			var filter = " WHERE \"TenantId\" =:tenant";
			using (var connection = GetConnection())
			{
				var sql = String.Format(_query, filter);
				// All quota rows for the tenant are returned, possibly several.
				return connection.Query<TenantQuota>(sql, new { tenant}).ToList();

			}
		}

		public TenantQuota GetByTenantId(int id)
		{
			var filter = " WHERE \"TenantId\"=:id";
			using(var connection = GetConnection())
			{
				var sql = string.Format(_query, filter);
				// Returns null when the tenant has no row.
				return connection.Query<TenantQuota>(sql, new { id }).FirstOrDefault();
			}
		}

		/// <summary>
		/// {0} receives a filter that begins with WHERE, or an empty string for an unfiltered
		/// select.
		/// </summary>
		private static string _query = "SELECT \"Id\",\"TariffId\", \"Stamp\", \"Quantity\", \"Comment\", \"CreateOn\",\"TenantId\", \"Name\", \"Description\", \"MaxFileSize\", \"MaxTotalSize\", \"ActiveUsers\", \"Features\", \"Price\", \"TotalPrice\", \"Visible\" FROM  public.\"CustomerQuota\" {0}";
		public TenantQuota Save(TenantQuota item)
		{
			// Defaults apply only when the value is null or empty. Explicit values are kept.
			if (string.IsNullOrEmpty(item.Description))
			{
				item.Description = "Generated";
			}
			if (string.IsNullOrEmpty(item.Features))
			{
				item.Features = "thirdparty,audit,oauth,ldap,sso,mailserver,contentsearch,domain,whitelabel,autobackup,restore,migration";
			}
			// The insert adds a row only when none exists for the tenant and returns its new Id.
			// The update then runs either way. Name, Description, Features and TenantId are
			// written only on insert, so an existing tenant keeps those columns.
			var query = @"INSERT INTO public.""CustomerQuota"" (""TariffId"", ""Stamp"", ""Quantity"", ""Comment"", ""CreateOn"",""TenantId"", ""Name"", ""Description"", ""MaxFileSize"", ""MaxTotalSize"", ""ActiveUsers"", ""Features"", ""Price"", ""TotalPrice"", ""Visible"") select :tariff, :stamp, :quantity, :comment, :CreateOn,:tenantId, :name, :description, :maxFileSize, :maxTotalSize, :activeUsers, :features, :price, :totalPrice, :visible " +
				" where not exists (select \"TenantId\" FROM public.\"CustomerQuota\" tq where tq.\"TenantId\"=:tenantId) RETURNING \"Id\"; " +
				@" UPDATE public.""CustomerQuota"" SET ""TariffId""=:tariff, ""Stamp""=:stamp, ""Quantity""=:quantity, ""Comment""=:comment, ""CreateOn""=:CreateOn,""MaxFileSize""=:maxFileSize, ""MaxTotalSize""=:maxTotalSize, ""ActiveUsers""=:ActiveUsers, ""Price""=:price, ""TotalPrice""=:TotalPrice, ""Visible""=:visible " +
				@" WHERE ""TenantId""=:tenantId";
			using (var connection = GetConnection())
			{
				// Id is overwritten with whatever the scalar result of the combined statement is.
				// Visible is sent as an integer.
				item.Id = connection.ExecuteScalar<long>(query, new
				{
					name = item.Name,
					description = item.Description,
					price = item.Price,
					activeUsers = item.ActiveUsers,
					features = item.Features,
					maxtotalSize = item.MaxTotalSize,
					maxFileSize=item.MaxFileSize,
					visible = (int)item.Visible,
					tenantId = item.TenantId,
					totalPrice = item.TotalPrice,
					tariff = item.TariffId,
					comment = item.Comment,
					CreateOn=item.CreateOn,
					id = item.Id,
					quantity = item.Quantity,
					stamp = item.Stamp

				});
				return item;
			}
		}
	}
}
